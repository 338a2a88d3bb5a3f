/*
 * Sends and checks 128-byte test blocks as command 0x81. FillTestData writes a counting pattern
 * starting at the block index, and a read request sends the block number as four bytes.
 * ResponseAsString checks the reply against the same pattern.
 */
using System;
using System.Text;

namespace CommonComms
{
    public class BulkTest : SendableCommsMessage
    {
        public int _block;

        public BulkTest()
        {
            this.Command = 0x81;
            this.Length = 128;
        }

        public int Block
        {
            get { return _block; }
            set { _block = value; }
        }

        public void FillTestData(int index)
        {
            this.Block = index;
            this.Data = new byte[128];
            for (int a = 0; a < this.Data.Length; a++)
            {
                // Each byte wraps modulo 256, so index 300 starts the block at 44.
                this.Data[a] = (byte)(index + a);
            }
        }

        public override byte[] GetBytes(ComplianceInterfaces.CommsChannel route, bool no_pin = false)
        {
            if (!this.Sending)
            {
                this.Data = BitConverter.GetBytes(this._block);
            }
            return this.DoGetBytes(route, this.Data, no_pin);
        }

        public override string ResponseAsString
        {
            get
            {
                // The first mismatch reports its index and dumps the whole payload; a reply of the
                // wrong length is reported before any byte check.
                if (this.Length != 128)
                {
                    return "Invalid Length" + Environment.NewLine + base.ResponseAsString;
                }

                for (int a = 0; a < 128; a++)
                {
                    if (this.Data[a] != (byte)(a + this.Block))
                        return "Incorrect value at index " + a.ToString() + Environment.NewLine + BitConverter.ToString(this.Data);
                }

                return "Block " + Block.ToString() + " valid";
            }
        }
    }
}
