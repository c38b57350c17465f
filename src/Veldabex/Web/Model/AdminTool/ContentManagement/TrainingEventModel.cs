using System;
using System.Collections.Generic;
using System.Data;
using Veldabex.BizObjects;
using Veldabex.DataAccess;

namespace Veldabex.Web.Model.AdminTool.ContentManagement
{
    /// <summary>
    /// A training event of a training title, as it is edited and saved.
    /// </summary>
    public class TrainingEventModel
    {
        private Guid _mandatorId;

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

        /// <summary>
        /// Starts a new event of the training title: its title and education time come from the title,
        /// and nothing is left over from an event started before.
        /// </summary>
        public void InitializeCreation(Guid trainingTitleId, Mandator mandator)
        {
            DataRow title = BOTraining.Select(mandator.Id, trainingTitleId);
            if (title == null)
            {
                throw new ArgumentException("Unknown training title " + trainingTitleId);
            }
            _mandatorId = mandator.Id;
            Id = null;
            TrainingTitleId = trainingTitleId;
            Title = title["title"].ToString();
            EducationTimeFromTitle = (int)title["education_time"];
            Trainers.Clear();
            TitleForLearners = Location = CourseUnits = LearningContent = null;
            StartDate = EndDate = null;
            EducationTime = 0;
            LearningTypeId = null;
            InheritEducationTime = IsPublished = ShowInAppointmentsCalendar = false;
        }

        /// <summary>
        /// Stores the event under its title with its trainers; with InheritEducationTime it takes
        /// the title's education time.
        /// </summary>
        public void Save(AppUser user)
        {
            Id = Guid.NewGuid();
            Database.ExecuteNonQuery("INSERT INTO training_events (id, training_id, mandator_id, title, title_for_learners, location, start_date, end_date, " +
                "course_units, education_time, inherit_education_time, learning_type_id, learning_content, is_published, show_in_appointments_calendar, created_by) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14, @p15)",
                Id, TrainingTitleId, _mandatorId, Title, TitleForLearners, Location, StartDate, EndDate, CourseUnits,
                InheritEducationTime ? EducationTimeFromTitle : EducationTime, InheritEducationTime, LearningTypeId, LearningContent,
                IsPublished, ShowInAppointmentsCalendar, user.UserId);
            foreach (Guid trainer in Trainers)
            {
                Database.ExecuteNonQuery("INSERT INTO training_event_trainers (event_id, trainer_id) VALUES (@p0, @p1) ON CONFLICT DO NOTHING", Id, trainer);
            }
        }
    }
}
