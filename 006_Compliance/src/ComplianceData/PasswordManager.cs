using Compliance.Data;
using System;
using System.Threading.Tasks;

namespace ComplianceData
{
    /// <summary>
    /// Checks and changes the stored passwords, one for each use
    /// </summary>
    public class PasswordManager
    {
        private static readonly Password.PasswordUses[] _Uses =
        {
            Password.PasswordUses.User,
            Password.PasswordUses.Service,
            Password.PasswordUses.Admin,
            Password.PasswordUses.Setup,
            Password.PasswordUses.Factory
        };

        /// <summary>
        /// Stores a default password, the use's name in lower case, for each use that has none.
        /// </summary>
        public async Task CreateDefaults()
        {
            foreach (var use in _Uses)
            {
                int usage = (int)use;
                if (await Database.Instance.DB.Table<Password>().CountAsync(f => f.Usage == usage) == 0)
                {
                    await Database.Instance.DB.InsertAsync(new Password() { Usage = usage, Value = use.ToString().ToLowerInvariant() });
                }
            }
        }

        public async Task<bool> CheckPassword(string password, Password.PasswordUses use)
        {
            int usage = (int)use;
            return await Database.Instance.DB.Table<Password>().CountAsync(f => f.Usage == usage && f.Value == password) > 0;
        }

        /// <summary>
        /// Returns the first of the uses whose password this is, or None; the factory password
        /// is the master password and passes as the first use.
        /// </summary>
        public async Task<Password.PasswordUses> CheckPassword(string password, params Password.PasswordUses[] uses)
        {
            if (uses.Length > 0 && await CheckFactoryPassword(password))
                return uses[0];
            foreach (var use in uses)
            {
                if (await CheckPassword(password, use))
                    return use;
            }
            return Password.PasswordUses.None;
        }

        public Task<bool> CheckFactoryPassword(string password)
        {
            return CheckPassword(password, Password.PasswordUses.Factory);
        }

        public Task<bool> CheckServicePassword(string password)
        {
            return CheckPassword(password, Password.PasswordUses.Service);
        }

        public async Task UpdatePassword(Password.PasswordUses use, string password)
        {
            int usage = (int)use;
            var item = await Database.Instance.DB.Table<Password>().Where(f => f.Usage == usage).FirstOrDefaultAsync();
            if (item == null)
                item = new Password() { Usage = usage };
            item.Value = password;
            if (item.ID != 0)
                await Database.Instance.DB.UpdateAsync(item);
            else
                await Database.Instance.DB.InsertAsync(item);
        }
    }
}
