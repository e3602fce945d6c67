namespace Belnotro.Protocol;

/// <summary>Safety class declared by every tool.</summary>
public enum Risk
{
    /// <summary>No model call, no file change.</summary>
    Read,
    /// <summary>Model state changes; file may change after save.</summary>
    Write,
    /// <summary>Needs explicit confirmation by default.</summary>
    Destructive,
}

/// <summary>Implemented by write-success DTOs carrying <c>undoLabel</c>.</summary>
public interface IUndoLabeled
{
    /// <summary>
    /// Lets a caller read the undo label without knowing the concrete DTO type.
    /// </summary>
    string UndoLabel { get; }
}
