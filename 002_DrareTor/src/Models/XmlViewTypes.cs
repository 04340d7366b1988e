namespace DrareTor.Models
{
    /// <summary>
    /// The view that edits a single custom field, by the number in its Type attribute.
    /// </summary>
    public enum XmlViewTypes
    {
        EntryWithIntegerKeyboard = 0,
        Editor = 3,
        Picker = 4
    }
}
