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

        /// <summary>Display text of a learning content to its content key; null for an unknown text.</summary>
        public LookupDictionary ReverseLearningContentMapping { get; internal set; } = new LookupDictionary();

        public Settings VeldabexSettings { get; internal set; } = new Settings();

        /// <summary>A dictionary whose indexer gives null for a key it does not hold.</summary>
        public class LookupDictionary : Dictionary<string, string>
        {
            public new string this[string key]
            {
                get { string value; return TryGetValue(key, out value) ? value : null; }
                set { base[key] = value; }
            }
        }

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
