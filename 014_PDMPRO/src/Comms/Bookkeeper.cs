/*
 * Downloads the device's 4096-byte bookkeeper table in chunks and writes it to a CSV file.
 * GetBytes asks for the chunk at Offset. ProcessResponse copies the reply's payload into
 * BookkeeperData at that offset, advances Offset and requeues this same message through the
 * communicator until the buffer is full. DumpBookkeeper then decodes each 16-bit word into a row
 * of a file in the downloads folder. Offset starts at 0 in the constructor, so one instance reads
 * the table once, from the start.
 */
using CommonComms;
using ComplianceDebug;
using ComplianceInterfaces;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Xamarin.Forms;

namespace PDMPRO.Comms
{
    /// <summary>
    /// This is debug code intended to read out the bookkeeper for a given device for use when
    /// we suspect file system problems.
    /// </summary>
    public class Bookkeeper : SendableCommsMessage
    {
        IDeviceCommunicator _communicator;
        public Byte[] BookkeeperData;

        public Bookkeeper(IDeviceCommunicator deviceCommunicator)
        {
            base.Command = 0x62;
            BookkeeperData = new Byte[4096];
            Offset = 0;
            _communicator = deviceCommunicator;
        }

        public UInt16 Offset { get; set; }

        public override Byte[] GetBytes(CommsChannel route, bool no_pin = false)
        {
            Log.Debug("Request Bookkeeper offset " + this.Offset.ToString());
            Sending = true;
            Data = new Byte[3];
            // The offset goes out as two bytes in the platform's byte order.
            Array.Copy(BitConverter.GetBytes(Offset), 0, Data, 0, 2);
            Data[2] = 0x80;
            return base.GetBytes(route, no_pin);
        }

        public override bool ProcessResponse()
        {
            if (base.ProcessResponse())
            {
                Log.Debug("Process Bookkeeper offset " + Offset.ToString());
                // The first two reply bytes are skipped and the rest is payload. If a reply
                // carries 130 bytes, 128 are stored at Offset and Offset grows by 128, so 32 such
                // replies fill the 4096 bytes.
                Array.Copy(Data, 2, BookkeeperData, Offset, Data.Length - 2);
                Offset += (UInt16)(Data.Length - 2);
                if ((UInt16)Offset >= 4096)
                {
                    this.DumpBookkeeper();
                }
                else
                {
                    // Requeuing this same instance sends the next request with the advanced
                    // Offset, so the download continues without the caller's help.
                    _communicator.QueueMessage(this);
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        public static String FilePath
        {
            get
            {
                return DependencyService.Get<IPathProvider>().DownloadsFolder;
            }
        }

        /// <summary>
        /// Writes one row per 16-bit word, 2048 rows in all. Each row holds the word index, the
        /// type named by the low four bits, the sequence number from bits 4 to 15 and the raw word
        /// in hex. For the word 0x0123 the row reads type 3 "Log continuation", sequence 0x012 = 18
        /// and raw 0123.
        /// </summary>
        private void DumpBookkeeper()
        {
            String filename;
            String l;

            try
            {
                String path = FilePath;
                //the file name is made unique with a timestamp
                filename = Path.Combine(path, "Bookkeeper_" + DateTime.Now.ToString("yyyyMMdd HHmmss") + ".csv");
                //write the logs to the csv
                l = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                using (var outputFile = new StreamWriter(filename, false))
                {
                    for (int i = 0; i < BookkeeperData.Length; i+=2)
                    {
                        // Words are read in the platform's byte order, two bytes at a time, so i
                        // steps by 2 and the row index is i / 2.
                        UInt16 data = BitConverter.ToUInt16(BookkeeperData, i);
                        StringBuilder s = new StringBuilder();
                        s.Append((i / 2).ToString());
                        s.Append(l);
                        UInt16 v = (UInt16)(data & 0x0F);
                        switch (v)
                        {
                            case 0x0:
                                s.Append("EEPROM");
                                break;
                            case 0x1:
                                s.Append("Event log");
                                break;
                            case 0x2:
                                s.Append("Log Start");
                                break;
                            case 0x3:
                                s.Append("Log continuation");
                                break;
                            case 0x4:
                                s.Append("Upgrade");
                                break;
                            case 0x5:
                                s.Append("Bookkeeper");
                                break;
                            case 0xF:
                                s.Append("Free");
                                break;
                            default:
                                s.Append("Undefined: " + v.ToString("X2"));
                                break;
                        }
                        //Next number is Sequences
                        s.Append(l);
                        s.Append(((data >> 4) & 0xFFF).ToString());
                        s.Append(l);
                        s.Append(data.ToString("X4"));

                        outputFile.WriteLine(s.ToString());
                        Log.Debug("Bookeeper: " + s.ToString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
