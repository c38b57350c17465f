using System;
using System.Data;

namespace Veldabex.BizObjects
{
    public static class BOTrainers
    {
        /// <summary>
        /// The mandator's trainers with that name; a null first name matches trainers without one.
        /// </summary>
        public static DataTable GetTrainerByName(Guid mandatorId, string firstName, string lastName) { throw new NotImplementedException(); }
    }
}
