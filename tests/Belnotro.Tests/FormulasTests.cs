using Belnotro.Formulas;
using Xunit;

namespace Belnotro.Tests;

public class FormulasTests
{
    [Fact]
    public void Version_is_set() => Assert.False(string.IsNullOrEmpty(Formulas.Formulas.Version));
}
