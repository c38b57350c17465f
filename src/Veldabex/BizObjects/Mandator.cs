using System;
using System.Collections.Generic;
using Veldabex.Core.Enums;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A client application (mandator) with the settings and mappings the exports and imports read.
    /// </summary>
    public class Mandator
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public bool RemoveTimeFromDatesInEducationHistory { get; internal set; }

        /// <summary>The mandator's learning types by id.</summary>
        public Dictionary<int, LearningType> LearningTypeMapping { get; internal set; } = new Dictionary<int, LearningType>();

        /// <summary>Display text of a learning content to its content key.</summary>
        public Dictionary<string, string> ReverseLearningContentMapping { get; internal set; } = new Dictionary<string, string>();

        public Settings VeldabexSettings { get; internal set; } = new Settings();

        public class LearningType
        {
            public string ExportKey { get; internal set; }
            public int ReferenceId { get; internal set; }
        }

        public class Settings
        {
            public FeatureSettings Features { get; } = new FeatureSettings();
        }

        public class FeatureSettings
        {
            public TrainingSettings Trainings { get; } = new TrainingSettings();
        }

        public class TrainingSettings
        {
            public TrainingMailSettings MailSettings { get; } = new TrainingMailSettings();
        }

        public class TrainingMailSettings
        {
            internal ExportFormat ParticipantListExportFormat { get; set; }

            public ExportFormat GetParticipantListExportFormat()
            {
                return ParticipantListExportFormat;
            }
        }
    }
}
