namespace Net.Sf.History
{
    /// <summary>
    /// What a history record tells the token did.
    /// </summary>
    public enum HistoryEvent : byte
    {
        TokenInit = 0x01,
        UserLogin = 0x02,
        SoLogin = 0x03,
        UserPinChange = 0x04,
        SoPinChange = 0x05,
        UserPinUnlock = 0x06,
        Enroll = 0x07,
        CspFormat = 0x08
    }
}
