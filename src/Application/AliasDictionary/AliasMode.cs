namespace InvoiceAI.Application.AliasDictionary
{
    /// <summary>
    /// How the plugin handles a line the shop's alias dictionary recognises.
    /// </summary>
    /// <remarks>
    /// <para><see cref="Off"/> does not use the dictionary, <see cref="Shadow"/> downloads the
    /// dictionary and computes what it would change without letting it show, <see cref="Suggest"/>
    /// shows the placement — stamped as a dictionary placement so agreement with it can be measured.</para>
    /// </remarks>
    public enum AliasMode
    {
        /// <summary>
        /// Off is first, so it is the default value: an unset mode reads as off.
        /// </summary>
        Off,
        Shadow,
        Suggest,
    }
}
