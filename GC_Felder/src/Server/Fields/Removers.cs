namespace GC.Server.Fields
{
    /// <summary>
    /// Wer ein Feld aufheben darf (Einstellung RemoveBy).
    /// </summary>
    internal enum Removers { Everyone, CreatorOrAdmin, CreatorGuildLeadersOrAdmin, AdminOnly }
}
