using SifuOrga.BlazorUI;
using Xunit;

namespace SifuOrga.Tests;

public class StartTests
{
    [Fact]
    public void Datenbank_angelegt_und_Admin_meldet_sich_am_Tablet_an()
    {
        Datenbank.Bereit();
        IEmpfangDienst dienst = new EmpfangDienst();

        Assert.True(dienst.Anmelden("admin", "admin123", out var token));
        Assert.False(string.IsNullOrEmpty(token));
        Assert.False(dienst.Anmelden("admin", "falsch", out _));
    }
}
