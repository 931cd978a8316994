namespace ZalraRia.Cylefen.Integration
{
    /// <summary>
    /// Sleep is zero, so a default CylefenModule means Sleep.
    /// </summary>
    public enum CylefenModule
    {
        Sleep,
        Torches,
        Doors,
        Seasons,
    }
}
