/*
 * Reads mandators from the database. GetMandator builds a Mandator from its mandators row with
 * three queries in order. It then fills the learning-type mapping keyed by type id and the reverse
 * learning-content mapping keyed by display text. MandantId looks up a mandator's id by name and
 * throws ArgumentException when there is none.
 */
using System;
using System.Data;
using Veldabex.Core.Enums;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public static class BOMandator
    {
        /// <summary>
        /// Loads the mandator with its settings and mappings; null when the id is unknown.
        /// </summary>
        public static Mandator GetMandator(Guid mandatorId)
        {
            DataRow row = Database.SelectRow("SELECT id, name, participant_list_export_format, remove_time_from_dates FROM mandators WHERE id = @p0", mandatorId);
            if (row == null)
            {
                return null;
            }
            Mandator mandator = new Mandator
            {
                Id = (Guid)row["id"],
                Name = row["name"].ToString(),
                RemoveTimeFromDatesInEducationHistory = (bool)row["remove_time_from_dates"]
            };
            // The stored integer is cast to ExportFormat without a range check, so a number with
            // no named member is kept as it is.
            mandator.VeldabexSettings.Features.Trainings.MailSettings.ParticipantListExportFormat = (ExportFormat)(int)row["participant_list_export_format"];

            foreach (DataRow type in Database.SelectTable("SELECT id, export_key, reference_id FROM learning_types WHERE mandator_id = @p0", mandatorId).Rows)
            {
                mandator.LearningTypeMapping[(int)type["id"]] = new Mandator.LearningType { ExportKey = type["export_key"].ToString(), ReferenceId = (int)type["reference_id"] };
            }
            foreach (DataRow content in Database.SelectTable("SELECT content_key, display_text FROM learning_contents WHERE mandator_id = @p0", mandatorId).Rows)
            {
                // Keyed by display text: when two contents share a text, the later row read
                // overwrites the earlier one's content key.
                mandator.ReverseLearningContentMapping[content["display_text"].ToString()] = content["content_key"].ToString();
            }
            return mandator;
        }

        /// <summary>
        /// The id of the mandator with that name; throws when there is none.
        /// </summary>
        public static Guid MandantId(string name)
        {
            object id = Database.ExecuteScalar("SELECT id FROM mandators WHERE name = @p0", name);
            if (id == null)
            {
                throw new ArgumentException("Unknown mandator: " + name);
            }
            return (Guid)id;
        }
    }
}
