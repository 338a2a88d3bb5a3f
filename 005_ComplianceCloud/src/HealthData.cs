/*
 * Carries a device health report (identity, timestamp, battery, eight sensor readings and further
 * integer fields) plus the server's response code. AddHash fills Hash from all twenty values, and
 * CheckHash recomputes the digest and compares it, so the two methods must list the values in one
 * order. Hash itself is not part of the digest.
 */
namespace ComplianceCloud
{
    public class HealthData
    {
        #region Properties

        public string ReaderUID
        {
            get;
            set;
        }

        public int DeviceType
        {
            get;
            set;
        }

        public int DeviceModel
        {
            get;
            set;
        }

        public uint TimeStamp
        {
            get;
            set;
        }

        public string SerialNumber
        {
            get;
            set;
        }

        public int Total
        {
            get;
            set;
        }

        public int Battery
        {
            get;
            set;
        }

        public int Sensor1
        {
            set;
            get;
        }

        public int Sensor2
        {
            set;
            get;
        }

        public int Sensor3
        {
            set;
            get;
        }

        public int Sensor4
        {
            set;
            get;
        }

        public int Sensor5
        {
            set;
            get;
        }

        public int Sensor6
        {
            set;
            get;
        }

        public int Sensor7
        {
            set;
            get;
        }

        public int Sensor8
        {
            set;
            get;
        }

        public int Age
        {
            set;
            get;
        }

        public int Bump
        {
            set;
            get;
        }

        public int Calibration
        {
            set;
            get;
        }

        public int PCB
        {
            set;
            get;
        }

        public int Pump
        {
            set;
            get;
        }

        /// <summary>
        /// Excluded from its own digest but serialized along with the other properties.
        /// </summary>
        public string Hash
        {
            set;
            get;
        }

        public bool CheckHash()
        {
            // Values are joined without separators in this exact order, with TimeStamp second; for
            // example, ReaderUID "R1" and TimeStamp 1000 start the text as "R11000". A new
            // property must go here and in AddHash at the same position.
            var myHash = Hasher.GenerateHash(new object[] {
                ReaderUID,
                TimeStamp,
                DeviceType,
                DeviceModel,
                SerialNumber,
                Total,
                Battery,
                Sensor1,
                Sensor2,
                Sensor3,
                Sensor4,
                Sensor5,
                Sensor6,
                Sensor7,
                Sensor8,
                Age,
                Bump,
                Calibration,
                PCB,
                Pump
            });
            // This is an ordinal string comparison, so a missing Hash never matches, and a digest
            // sent in upper case fails because Hasher emits lowercase.
            return Hash == myHash;
        }

        public void AddHash()
        {
            // Must list the same values in the same order as CheckHash.
            Hash = Hasher.GenerateHash(new object[] {
                ReaderUID,
                TimeStamp,
                DeviceType,
                DeviceModel,
                SerialNumber,
                Total,
                Battery,
                Sensor1,
                Sensor2,
                Sensor3,
                Sensor4,
                Sensor5,
                Sensor6,
                Sensor7,
                Sensor8,
                Age,
                Bump,
                Calibration,
                PCB,
                Pump
            });
        }
        #endregion

        #region Constructors

        #endregion
    }

    public class HealthResponse
    {
        #region Enums

        /// <summary>
        /// Numeric codes map by declaration order (0 Success, 1 Fail, 2 UnrecognisedReaderUID), so
        /// inserting a member shifts the meaning of codes sent as numbers.
        /// </summary>
        public enum ResponseCodes
        {
            Success,
            Fail,
            UnrecognisedReaderUID
        }

        #endregion

        #region Constructors

        #endregion

        #region Properties

        public ResponseCodes ResponseCode
        {
            get;
            set;
        }

        #endregion
    }
}
