using System;
using System.Data;
using System.Globalization;
using System.Resources;
using Veldabex.DataAccess;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// A user of the application: the learner or admin whose data, texts and actions the exports
    /// and imports use.
    /// </summary>
    public class AppUser
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AppUser));

        private static readonly ResourceManager resources = new ResourceManager("Veldabex.Resources.Strings", typeof(AppUser).Assembly);

        private Mandator _mandator;

        public int UserId { get; private set; }
        public Guid MandantId { get; private set; }
        public string Lastname { get; private set; }
        public string Surname { get; private set; }
        /// <summary>DOMAIN\name</summary>
        public string LogonName { get; private set; }
        public string RegisterNumber { get; private set; }

        public Mandator Mandator
        {
            get
            {
                if (_mandator == null)
                {
                    _mandator = BOMandator.GetMandator(MandantId);
                }
                return _mandator;
            }
        }

        /// <summary>
        /// Loads the user; null when there is no such user.
        /// </summary>
        public static AppUser Get(int userId, bool useInterleafed)
        {
            DataRow row = Database.SelectRow("SELECT id, mandator_id, lastname, surname, logonname, registernumber FROM users WHERE id = @p0", userId);
            if (row == null)
            {
                return null;
            }
            return new AppUser
            {
                UserId = (int)row["id"],
                MandantId = (Guid)row["mandator_id"],
                Lastname = row["lastname"] as string,
                Surname = row["surname"] as string,
                LogonName = row["logonname"] as string,
                RegisterNumber = row["registernumber"] as string
            };
        }

        /// <summary>
        /// The text for a resource key; a key without text is returned as it is.
        /// </summary>
        public string ResourceString(string key)
        {
            string text = resources.GetString(key, CultureInfo.InvariantCulture);
            return text ?? key;
        }

        public string ResourceStringFormat(string key, params object[] args)
        {
            return string.Format(ResourceString(key), args);
        }

        public string ResourceStringWithSeparator(string key)
        {
            return ResourceString(key) + ":";
        }

        /// <summary>
        /// Writes the action with its description and duration in milliseconds to the action log.
        /// </summary>
        public void LogAction(EnumAction action, string description, int durationMilliseconds)
        {
            log.InfoFormat("User {0}: {1} ({2} ms) {3}", UserId, action, durationMilliseconds, description);
            Database.ExecuteNonQuery("INSERT INTO action_log (user_id, mandator_id, action, description, duration_ms) VALUES (@p0, @p1, @p2, @p3, @p4)",
                UserId, MandantId, (int)action, description, durationMilliseconds);
        }
    }
}
