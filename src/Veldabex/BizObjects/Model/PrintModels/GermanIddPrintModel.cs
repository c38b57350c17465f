using System;
using System.Collections.Generic;
using System.Linq;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>What an IDD further-training record shows: the learner, the period, the trainings and the total.</summary>
    public class GermanIddPrintModel
    {
        public string LearnerName { get; set; }
        public DateTime PeriodStart { get; set; }
        public DateTime PeriodEnd { get; set; }
        public List<GermanIddTraining> Trainings { get; } = new List<GermanIddTraining>();

        /// <summary>The minutes of all trainings.</summary>
        public int TotalMinutes
        {
            get { return Trainings.Sum(t => t.Minutes); }
        }
    }

    public class GermanIddTraining
    {
        public DateTime Date { get; set; }
        public string Title { get; set; }
        public int Minutes { get; set; }
    }
}
