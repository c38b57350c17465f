using System;
using System.Collections.Generic;
using Veldabex.BizObjects;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A training event of a training title, as it is edited and saved.
    /// </summary>
    public class TrainingEventModel
    {
        public Guid? Id { get; set; }
        public Guid TrainingTitleId { get; set; }
        public string Title { get; set; }
        public string TitleForLearners { get; set; }
        public List<Guid> Trainers { get; } = new List<Guid>();
        public string Location { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string CourseUnits { get; set; }
        /// <summary>Education time in minutes.</summary>
        public int EducationTime { get; set; }
        public bool InheritEducationTime { get; set; }
        public int EducationTimeFromTitle { get; set; }
        public int? LearningTypeId { get; set; }
        public string LearningContent { get; set; }
        public bool IsPublished { get; set; }
        public bool ShowInAppointmentsCalendar { get; set; }

        public void InitializeCreation(Guid trainingTitleId, Mandator mandator) { throw new NotImplementedException(); }

        public void Save(AppUser user) { throw new NotImplementedException(); }
    }
}
