/*
 * Reads four temperatures (minimum, maximum, average and current) as signed 16-bit values in
 * tenths of a degree. It also offers Fahrenheit conversions that treat these values as Celsius.
 */
using ComplianceDebug;
using ComplianceInterfaces;
using System;

namespace CommonComms
{
    public class Temperatures : SendableCommsMessage
    {
        public Temperatures()
        {
            Command = 37;
            // Four 2-byte readings.
            Length = 2 * 4;
        }

        public override byte[] GetBytes(CommsChannel route,bool no_pin = false)
        {
            if (Sending && !SendRaw)
            {
                // An outgoing request carries the single byte 0.
                byte[] data = new byte[1];
                data[0] = 0;

                return DoGetBytes(route, data, no_pin);
            }
            return base.GetBytes(route, no_pin);
        }

        public double Min { get; set; }
        public double Max { get; set; }
        public double Avg { get; set; }
        public double Current { get; set; }

        /// <summary>
        /// Celsius to Fahrenheit: 23.5 becomes 23.5*9/5+32 = 74.3.
        /// </summary>
        public double MinF { 
            get { 
                return Min * 9.0/ 5.0 + 32.0;
            } 
        }
        public double AvgF
        {
            get
            {
                return Avg * 9.0 / 5.0 + 32.0;
            }
        }
        public double MaxF { 
            get { 
                return Max * 9.0 / 5.0 + 32.0 ;
            } 
        }

        public double CurrentF { 
            get { 
                return Current * 9.0 / 5.0 + 32.0;
            } 
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                int s = 0;
                // Raw values are signed tenths, so 235 reads as 23.5 and -50 as -5.0; BitConverter
                // uses the host's byte order.
                Min = BitConverter.ToInt16(Data, s) / 10.0;
                s += 2;
                Max = BitConverter.ToInt16(Data, s) / 10.0;
                s += 2;
                Avg = BitConverter.ToInt16(Data, s) / 10.0;
                s += 2;
                Current = BitConverter.ToInt16(Data, s) / 10.0;
                s += 2;

                Log.Debug( "Tapped Temperatures: " + Min.ToString("F1") + "," + Max.ToString("F1") + "," + Avg.ToString("F1") + "," + Current.ToString("F1"));

                return true;
            }
            return false;
        }

        public override string ResponseAsString
        {
            get
            {
                // Lists the four Celsius values after the base text, one per line.
                return base.ResponseAsString + Environment.NewLine + "Min: " + Min.ToString() + Environment.NewLine + "Max: " + Max.ToString() + Environment.NewLine + "Avg: " + Avg.ToString() + Environment.NewLine + "Current: " + Current.ToString();
            }
        }

    }
}
