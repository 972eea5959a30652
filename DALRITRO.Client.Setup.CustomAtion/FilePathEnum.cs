namespace DALRITRO.Client.Setup.CustomAtion
{
    /// <summary>
    /// Where an external file of the setup lies. No location is named yet: nothing in this part
    /// picks one.
    /// </summary>
    enum FilePathEnum
    {
    }
}
