using System;
using System.Data;
using Veldabex.Core.DTO;

namespace Veldabex.BizObjects
{
    public static class BOTraining
    {
        /// <summary>
        /// Stores a training with its item data, location and dates and returns its id.
        /// </summary>
        public static Guid CreateTraining(string mandatorId, Item item, string location, string street, string city, Guid? organizerId,
            DateTime? startDate, DateTime? endDate, DateTime? registrationStart, DateTime? registrationEnd, int? minParticipants, int? maxParticipants,
            bool isCancelled, bool isPublished, string contactName, string contactEmail, string contactPhone, string notes, int status,
            int releasedSeatCount, decimal? price, string currency, bool requiresApproval, bool showInAppointmentsCalendar, Guid? trainingTitleId,
            int userId, bool isVisible)
        { throw new NotImplementedException(); }

        /// <summary>The training's row (title, description, startDate, endDate, location); null when missing.</summary>
        public static DataRow Select(Guid mandatorId, Guid trainingId) { throw new NotImplementedException(); }
    }
}
