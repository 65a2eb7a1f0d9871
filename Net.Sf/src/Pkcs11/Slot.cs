namespace Net.Sf.Pkcs11
{
    /// <summary>
    /// A reader slot of the module, where a token may sit.
    /// </summary>
    public class Slot
    {
        public Slot(Module module, uint slotId)
        {
            Module = module;
            SlotId = slotId;
        }

        public Module Module { get; private set; }

        public uint SlotId { get; private set; }
    }
}
