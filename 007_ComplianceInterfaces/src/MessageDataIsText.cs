namespace ComplianceInterfaces
{
    // Used for Device Name, Model Number, Badge etc - ie Text
    public interface MessageDataIsText
    {
        // Set by owner, required by the message
        int TextLength { get; set; }
    }
}
