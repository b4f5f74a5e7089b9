namespace ZenreVex.Application.CTP.MVP
{
    /// <summary>
    /// The formula builder's move buttons. Add and Remove move the selected fields, AddAll and
    /// RemoveAll every field; MoveItems says which list they leave and which they join.
    /// </summary>
    public enum ButtonType
    {
        Add,
        AddAll,
        Remove,
        RemoveAll
    }
}
