namespace Net.Sf.History
{
    /// <summary>
    /// Who made a history record: the bits above the event in the record's event byte.
    /// </summary>
    public enum HistorySource : byte
    {
        PkiClient = 0x00,
        Unknown = 0x40,
        Csp = 0x80
    }
}
