/*
 * Defines a stored password row for SQLite with an auto-incremented key, its value and an integer
 * usage, plus the PasswordUses enum whose members take the default values 0 to 5.
 */
using CommonComms;
using System;

namespace ComplianceData
{
    public class Password
    {

        public Password()
        {}

        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int ID { get; set; }
        public String Value { get; set; }

        // 0 = User
        // 1 = Service
        // 2 = Admin 
        // 3 = Setup 
        // 4 = None 
        // 5 = Factory
        public enum PasswordUses
        {
            User,
            Service,
            Admin,
            Setup,
            None,
            Factory
        }

        /// <summary>
        /// Stored as an int.
        /// </summary>
        public int Usage { get; set; }
    }


}
