/*
 * Drives bump tests and calibration steps on the device as command 17. The caller sets the control
 * byte through StartBump, StartCal and SetCalStep, plus the sensor map, the maximum time and
 * per-sensor target concentrations, and GetBytes sends them. ProcessResponse reads back the
 * control byte, sensor map, result code, temperature and each sensor's read concentration and raw
 * ADC value. NumberOfSensors is shared by both directions: it sizes the outgoing payload and is
 * recomputed from each reply's length. Every per-sensor array holds eight entries.
 */
using System;
using System.Text;
using ComplianceInterfaces;
using ComplianceDebug;

namespace CommonComms
{
    public class BumpControl : SendableCommsMessage
    {
        private byte _Control;
        private int  _NumberOfSensors;
        private byte _SensorMap;
        private byte _MaximumTime;
        private byte _Result;

        private short _Temperature;

        private UInt16[] _SensorConcentrations;
        private UInt32[] _SensorADC;
        private UInt16[] _ReadConcentrations;
        private UInt16[] _ResponseFactors;

        public BumpControl()
        {
            this.Command = 17;
            this.Length = 3;

            this._SensorConcentrations = new UInt16[8];
            this._ResponseFactors = new UInt16[8];
            this._SensorADC = new UInt32[8];
            this._ReadConcentrations = new UInt16[8];

            for (int a = 0; a < 8; a++)
            {
                this._SensorConcentrations[a] = 0;
                this._SensorADC[a] = 0;
                this._ReadConcentrations[a] = 0;
                // Response factors start at 100; targets, ADC values and read concentrations start
                // at 0.
                this._ResponseFactors[a] = 100;
            }
        }

        public bool StartBump
        {
            // Both setters replace the whole control byte and ignore the assigned value, so
            // SetCalStep must come after StartCal to keep its step bits.
            set { Control = 2; }
        }

        public bool StartCal
        {
            set { Control = 1; }
        }

        public void SetCalStep(byte step)
        {
            // Puts the step in the high nibble; for example, StartCal then step 3 gives 0x31.
            // Steps above 15 lose bits beyond the byte.
            this.Control |= (byte)(step << 4);
        }

        public bool IsFinished
        {
            get
            {
                // Finished when the low nibble, which holds the start command, is zero, whatever
                // the step bits hold.
                return ((this.Control & 0xF) == 0);
            }
        }

        public byte Control
        {
            get { return _Control; }
            set { _Control = value; }
        }

        public int NumberOfSensors
        {
            get { return _NumberOfSensors; }
            set { _NumberOfSensors = value; }
        }

        public byte SensorMap
        {
            get { return _SensorMap; }
            set { _SensorMap = value; }
        }
        public byte MaximumTime
        {
            get { return _MaximumTime; }
            set { _MaximumTime = value; }
        }
        public byte Result
        {
            get { return _Result; }
            set { _Result = value; }
        }

        public short Temperature
        {
            get { return _Temperature; }
            set { _Temperature = value; }
        }

        public void SetSensorConcentration(int sensor, UInt16 value)
        {
            // Out-of-range indexes are ignored here, while the getters below throw for them.
            if ((sensor < 0) || (sensor >= this._SensorConcentrations.Length))
                return;

            _SensorConcentrations[sensor] = value;
        }

        public UInt16 GetSensorConcentration(int sensor)
        {
            return this._SensorConcentrations[sensor] ;
        }

        public void SetSensorResponseFactor(int sensor, UInt16 value)
        {
            if ((sensor < 0) || (sensor >=  this._ResponseFactors.Length))
                return;
      
            _ResponseFactors[sensor] = value;
        }

        public UInt16 GetSensorResponseFactor(int sensor)
        {
            return this._ResponseFactors[sensor];
        }

        public UInt16 GetReadConcentration(int sensor)
        {
            return this._ReadConcentrations[sensor];
        }

        public UInt32 GetSensorADC(int sensor)
        {
            return this._SensorADC[sensor];
        }
        
        #region ResponseMessage

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                // Each sensor takes 6 bytes after a 5-byte header, so a 17-byte reply gives 2
                // sensors. The count is capped at 8, and a reply under 11 bytes gives 0.
                this.NumberOfSensors = Math.Min((Length - 5) / 6, this._ReadConcentrations.Length);
                if (this.NumberOfSensors < 0)
                    this.NumberOfSensors = 0;

                this.Control = this.Data[0];
                this.SensorMap = this.Data[1];
                this.Result = this.Data[2];
                int iOffset = 3;
                // Temperature is a signed 16-bit value at offset 3. Sensor records start at offset
                // 5, each a 16-bit concentration followed by a 32-bit ADC reading.
                this.Temperature = BitConverter.ToInt16(this.Data, iOffset);
                iOffset += 2;
                for (int a = 0; a < this.NumberOfSensors; a++)
                {
                    this._ReadConcentrations[a] = BitConverter.ToUInt16(this.Data, iOffset);
                    iOffset += 2;

                    this._SensorADC[a] = BitConverter.ToUInt32(this.Data, iOffset);
                    iOffset += 4;
                }
                
                Log.Debug("<-- Read BumpControl Control: " + Control.ToString("X2") + " NumberOfSensors: " + NumberOfSensors + " SensorMap: " + SensorMap.ToString("X2") + " Result: " + Result.ToString("X2"));
                
                for (int i = 0; i < NumberOfSensors; i++)
                {
                    Log.Debug("Sensor: " + i + " Value: " + _SensorConcentrations[i] + " ADC: " + _SensorADC[i] + " Read concentration:  " +  _ReadConcentrations[i] + " Temperature " + this.Temperature);
                }
                return true;
            }
            return false;
        }
        #endregion

        public override byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            if (this.Sending)
            {
                if (!this.SendRaw)
                {
                    // Three header bytes plus 2 bytes per target concentration, so 3 sensors give
                    // 9 bytes.
                    this.Length = 3 + (this.NumberOfSensors * 2);
                    this.Data = new Byte[this.Length];
                    int iOffset = 3;

                    this.Data[0] = this.Control;
                    this.Data[1] = this.SensorMap;
                    this.Data[2] = this.MaximumTime;

                    // 3..(n*2 + 2)  Each target concentration
                    for (int a = 0; a < this.NumberOfSensors; a++)
                    {
                        Array.Copy(BitConverter.GetBytes(_SensorConcentrations[a]), 0, this.Data, iOffset, 2);
                        iOffset += 2;
                    }
                }
                // A raw send passes the existing Data through unchanged.
                return this.DoGetBytes(route, this.Data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }
    }
}
