/*
 * Writes a training row built from an Item plus location, dates, publishing flag and creating
 * user, and reads back one training of a mandator by id.
 */
using System;
using System.Data;
using Veldabex.Core.DTO;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public static class BOTraining
    {
        /// <summary>
        /// Stores a training with its item data, location and dates and returns its id. The other
        /// details are accepted but not stored.
        /// </summary>
        public static Guid CreateTraining(string mandatorId, Item item, string location, string street, string city, Guid? organizerId,
            DateTime? startDate, DateTime? endDate, DateTime? registrationStart, DateTime? registrationEnd, int? minParticipants, int? maxParticipants,
            bool isCancelled, bool isPublished, string contactName, string contactEmail, string contactPhone, string notes, int status,
            int releasedSeatCount, decimal? price, string currency, bool requiresApproval, bool showInAppointmentsCalendar, Guid? trainingTitleId,
            int userId, bool isVisible)
        {
            // The id is generated here, so it can be returned without reading the row back.
            Guid id = Guid.NewGuid();
            // mandatorId arrives as a string, and new Guid throws a FormatException unless it
            // holds a GUID. Values bind to @p0 through @p14 in the listed order, so the column
            // list and the argument list must stay aligned. A null date is sent as a database
            // NULL.
            Database.ExecuteNonQuery("INSERT INTO trainings (id, mandator_id, title, description, item_type_id, language_id, education_time, learning_type_id, " +
                "learning_content, is_visible_in_education_card, location, start_date, end_date, is_published, created_by) " +
                "VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13, @p14)",
                id, new Guid(mandatorId), item.Title, item.Description, item.ItemTypeId, item.LanguageId, item.EducationTime, item.LearningTypeId,
                item.LearningContent, item.IsVisibleInEducationCard, location, startDate, endDate, isPublished, userId);
            return id;
        }

        /// <summary>The training's row (title, description, startDate, endDate, location); null when missing.</summary>
        public static DataRow Select(Guid mandatorId, Guid trainingId)
        {
            // The date columns are aliased in camelCase, so readers of the row must use
            // "startDate" and "endDate"; education_time comes back as well. Because the mandator
            // is part of the filter, an id belonging to another mandator gives null.
            return Database.SelectRow("SELECT id, title, description, start_date AS \"startDate\", end_date AS \"endDate\", location, education_time " +
                "FROM trainings WHERE mandator_id = @p0 AND id = @p1", mandatorId, trainingId);
        }
    }
}
