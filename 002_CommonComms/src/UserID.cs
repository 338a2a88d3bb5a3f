/*
 * Requests the user ID, a string of at most 10 characters under command 40, relying on the
 * string-response base for parsing and logging the tapped value once the base accepts the
 * response.
 */
using Language.ResX;
using ComplianceDebug;

namespace CommonComms
{
    public class UserID : StringResponseMessage
    {
        public UserID()
        {
            Command = 40;
            Length = 10;
            MaxLength = 10;
        }

        public override string SettingUID
        {
            get { return AppResources.UserID; }
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Log.Debug("Tapped UserID: " + Setting);
                return true;
            }
            return false;
        }
    }
}
