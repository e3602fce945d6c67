// The arithmetic the program computes, kept as named rules so there is one place
// it can be read, reasoned about, and reached by a test.

namespace Belnotro.Formulas;

/// <summary>
/// The version of these rules.
/// </summary>
public static class Formulas
{
	/// <summary>
	/// A const, so callers compile the value in and see a change only after rebuilding.
	/// </summary>
	public const string Version = "2";
}
