/**
 * The sort orders of the documents list.
 */
public enum DocumentSortOptions
{
    /// <summary>
    /// NameAsc is the zero value and thus the default sort order.
    /// </summary>
    NameAsc,
    NameDesc,
    DateAsc,
    DateDesc
}
