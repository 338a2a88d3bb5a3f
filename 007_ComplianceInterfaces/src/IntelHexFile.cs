/*
 * Loads an Intel hex firmware file into an ordered list of address-stamped pages and serves them
 * as one contiguous image for reading, length and CRC-32. The path constructor runs the whole
 * decode: each line is checksum-verified and parsed, data records become pages, forward gaps get
 * 0xFF filler pages, and extended address records set the base for later records. Decoding stops
 * at the end-of-file record, and every query member works on the decoded pages.
 */
using System;
using System.Collections.Generic;
using System.IO;

/** @file
*
* @addtogroup Factory
* @{
* @addtogroup file Hex File Functions
* Intel hex file functions (load and save) for CPU and Calibration files.
* @{
*/
namespace ComplianceInterfaces
{
    /// <summary>
    /// An Intel Hex File implementation
    /// </summary>
public class IntelHexFile
{
    /// <summary>
    /// Base added to each data record's 16-bit address; set from segment records (value times 16)
    /// or linear records (value times 65536), zero until then.
    /// </summary>
    uint _segment_address;
    StreamReader _file;
    /// <summary>
    /// Counts lines read; at an error it is the zero-based index of the bad line, because it is
    /// bumped only after a line succeeds.
    /// </summary>
    int _file_line;
    List<HexFilePage> _pages;
    string _path;
    uint _address;

    /// <summary>
    /// The total length of the data (from the start to the end address of the first and final pages).
    /// </summary>
   public uint Length {
        // Walks the pages checking each starts where the previous ended; 16-byte pages at 0x1000
        // and 0x1010 give 32. A page starting below the running address throws.
        get {
            uint addr;
            uint length;

            addr = _pages[0].Address;
            length = 0;
            foreach (HexFilePage p in _pages)
            {
                if (addr != p.Address)
                {
                    throw new Exception("Bad address at " + p.Address.ToString());
                }
                length += (uint)p.Data.Length;
                addr += (uint)p.Data.Length;
            }
            return length;
        }
    }

    public IntelHexFile()
    {
    }

    /// <summary>
    /// constructor - load the file data from the specified path.
    /// </summary>
    /// <param name="path">path of the file (includes the filename) on the device</param>
    public IntelHexFile(string path)
    {
        _path = path;
        DecodeHexFile();
    }

    void DecodeHexFile()
    {
        _pages = new List<HexFilePage>();
        _file_line = 0;
        _segment_address = 0;
        _address = 0;
        using (_file = new StreamReader(_path))
        {
            while (ReadFileLine())
            {
                _file_line++;
            }
        }
    }

    /// <summary>
    /// Bitwise reflected CRC-32 with polynomial 0xEDB88320; inverting on entry and exit lets a
    /// previous result be passed back in to continue over more data.
    /// </summary>
    uint crc32_compute(byte[] p_data, uint p_crc)
    {
        uint crc = ~p_crc;
        for (uint i = 0; i < p_data.Length; ++i)
        {
            crc = crc ^ p_data[i];
            for (uint j = 8; j > 0; j--)
            {
                crc = (crc >> 1) ^ (0xEDB88320 & ((crc & 1)==1? 0xFFFFFFFF: 0));
            }
        }

        return ~crc;
    }

    /// <summary>
    /// A CRC over the entire file.
    /// </summary>
    public uint Crc
    {
        get
        {
            // Chaining from 0 over every page, fillers included, gives the CRC of the whole
            // contiguous image.
            uint crc = 0;
            foreach (HexFilePage p in _pages)
            {
                crc = crc32_compute(p.Data, crc);
            }
            return crc;
        }
    }

    /// <summary>
    /// The start address of the first page of data.
    /// </summary>
    /// <value>The start address.</value>
    public uint StartAddress => _pages[0].Address;

    /// <summary>
    /// Reads /length/ bytes of data from /offset/ since the start address. If the data spreads across 
    /// multiple pages of data it just continues until it has read /length/ bytes of data.
    /// </summary>
    /// <returns>The number of bytes read., or 0 if the offset is beyond the end of the file</returns>
    /// <param name="d">Destination for the data.</param>
    /// <param name="offset">Offset from the start of the file to start at.</param>
    /// <param name="length">The number of bytes of data to read.</param>
    public int ReadData(byte[] d, uint offset, int length)
    {
        // The offset is relative to the first page, so it becomes an absolute address; pages
        // ending at or before it are skipped, and if none remain 0 is returned.
        uint start = _pages[0].Address + offset;
        int pageno = 0;
        while ( (pageno < _pages.Count) && 
                ((_pages[pageno].Address + _pages[pageno].Data.Length) <= start))
        {
            pageno++;
        }
        if (pageno >= _pages.Count)
        {
            return 0;
        }
        // With 16-byte pages at 0x1000 and 0x1010, offset 10 and length 10 copy 6 bytes, then 4,
        // returning 10; reads past the last page return fewer. d must hold length bytes.
        int page_offset = (int)(start - _pages[pageno].Address);

        int n = _pages[pageno].Data.Length - page_offset;
        if (n > length)
        {
            n = length;
        }
        Array.Copy( _pages[pageno].Data,page_offset,d,0, n );

        int copied = n;
        pageno++;
        while ( (copied < length) && (pageno < _pages.Count) )
        {
            n = _pages[pageno].Data.Length; 
            if ((copied+n) > (length))
            {
                n = length - copied;
            }
            Array.Copy( _pages[pageno].Data,0,d,copied, n );
            copied += n;
            pageno++;
        }
        return copied;
    }

    bool VerifyLine(string s)
    {
        if (!s.StartsWith (':'))
        {
            return false;
        }

        uint checksum = 0;
        // Sums every hex byte after the colon, checksum included; a valid record totals zero
        // modulo 256, e.g. :0100000041BE sums to 0x100.
        for (int i=1; i<s.Length; i+=2)
        {
            uint v = uint.Parse(s.Substring(i,2), System.Globalization.NumberStyles.HexNumber);
            checksum += v;
        }
        return ((checksum & 0xff) == 0);
    }

    bool ReadFileLine()
    {
        string s = _file.ReadLine ();
        if (s != null && VerifyLine(s))
        {
            int length = Convert.ToUInt16 (s.Substring (1, 2), 16);
            uint address = Convert.ToUInt16 (s.Substring (3, 4), 16);
            int record_type = Convert.ToUInt16 (s.Substring (7, 2), 16);
            switch (record_type)
            {
                case 0: // Data
                    HexFilePage hfpData = new HexFilePage ();
                    hfpData.Address = _segment_address + address;
                    hfpData.Data = new byte[length];
                    for (int i = 0; i < length; i++)
                    {
                        hfpData.Data [i] = Convert.ToByte (s.Substring (9 + (i * 2), 2), 16);
                    }
                    if (_pages.Count == 0)
                    {
                        _address = hfpData.Address;
                    }
                    else
                    {
                        // Only forward gaps get 0xFF filler: with _address at 0x1010, a record at
                        // 0x1020 first adds 16 filler bytes. A record below _address is appended
                        // without filler.
                        if (hfpData.Address > _address)
                        {
                            // There is a gap, insert a page of 0xFF
                            HexFilePage filler = new HexFilePage();
                            filler.Address = _address;
                            filler.Data = new byte[hfpData.Address-_address];
                            for (int j=0; j<filler.Data.Length; j++)
                            {
                                filler.Data[j] = 0xff;
                            }
                            _pages.Add(filler);
                            _address += (uint)filler.Data.Length;
                        }

                    }
                    _pages.Add(hfpData);
                    _address += (uint)hfpData.Data.Length;
                    break;

                case 1: // End file
                    // Returning false ends the loop in DecodeHexFile; record types not listed here
                    // are skipped and reading goes on.
                    return false;

                case 2: // Segment Address
                    // Types 2 and 4 replace the base rather than adding to it; a linear value of
                    // 0x0800 makes the base 0x08000000.
                    _segment_address = Convert.ToUInt16 (s.Substring (9, 4), 16) * 16u;
                    break;

                case 4: // Linear address
                    _segment_address = Convert.ToUInt16 (s.Substring (9, 4), 16) * 65536u;
                    break;
            }
            return true;
        }
        else
        {
            throw new Exception ("Invalid Hex File at line " + _file_line.ToString());
        }
    }
}
}
/**@}*/
/**@}*/
