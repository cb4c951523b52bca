namespace EnvReporter
{
    /// <summary>
    /// Keystone ids; the values are kept in saved boon text and as bits of a 32-bit mask, so each
    /// stays fixed and below 32.
    /// </summary>
    public enum KeystoneId
    {
        None = 0,
        Grief = 1,
        Grace = 2,
        Conviction = 3,
        Sonder = 4,
        Dread = 5,
        Avarice = 6,
        Regret = 7,
        Resent = 8,
        Wrath = 9,
        Betrayal = 10,
        Panic = 11,
        Nostalgia = 12,
        Temerity = 13,
        Contempt = 14,
        Pyrrhic = 15,
    }
}
