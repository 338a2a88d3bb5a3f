/*
 * Pairs a name with a stream in one settable holder object.
 */
using System.IO;

namespace UIBits
    {
    public class StreamIndex
        {
        public string Name { get; set; }
        public Stream Stream { get; set; }
        }

    }
