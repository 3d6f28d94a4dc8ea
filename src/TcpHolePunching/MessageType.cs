namespace TcpHolePunching
{
    /// <summary>
    /// The type written after a sized message's length, and alone by MessageWay.
    /// </summary>
    public enum MessageType
    {
        Internal,
        RequestIntroducerUnregistration,
        MouseInformation,
        FileTransferData
    }
}
