/*
 * Told by CalCertificatesInfo.Selected whenever a certificate's selection is set.
 */
namespace ComplianceInterfaces
{
    public interface IFileSelectedListener
    {
        void FileSelectionChanged(CalCertificatesInfo file, bool selected);
    }
}
