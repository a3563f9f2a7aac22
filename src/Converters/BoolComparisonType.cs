namespace NortaRio.Converters
{
    /// <summary>
    /// How IEnumerableToPropertyBoolConverter combines the items of a list.
    /// </summary>
    public enum BoolComparisonType
    {
        All,
        Any,
        None
    }
}
