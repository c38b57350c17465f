using System;
using System.Data;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    public static class BOTrainers
    {
        /// <summary>
        /// The mandator's trainers with that name; a null first name matches trainers without one.
        /// </summary>
        public static DataTable GetTrainerByName(Guid mandatorId, string firstName, string lastName)
        {
            if (firstName == null)
            {
                return Database.SelectTable("SELECT id, firstname, lastname FROM trainers WHERE mandator_id = @p0 AND lastname = @p1 AND firstname IS NULL",
                    mandatorId, lastName);
            }
            return Database.SelectTable("SELECT id, firstname, lastname FROM trainers WHERE mandator_id = @p0 AND lastname = @p1 AND firstname = @p2",
                mandatorId, lastName, firstName);
        }
    }
}
