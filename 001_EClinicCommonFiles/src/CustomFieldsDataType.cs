namespace E_ClinicCommonFiles.Invariables
{
    /// <summary>
    /// The data kind of a custom field, kept as the number in its Type attribute.
    /// </summary>
    public enum CustomFieldsDataType
    {
        Integer = 0,
        Decimal = 1,
        String = 2,
        Text = 3,
        TListOfValuesOfOneType = 4
    }
}
