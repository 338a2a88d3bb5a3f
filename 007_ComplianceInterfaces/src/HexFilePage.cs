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
    /// Hex file page.
    /// </summary>
    public class HexFilePage
    {
        /// <summary>
        /// Gets or sets the data.
        /// </summary>
        /// <value>The data.</value>
        public byte[] Data { get; set; }
        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        /// <value>The address.</value>
        public uint Address { get; set; }
    }
}
/**@}*/
/**@}*/
