using System.Xml.Linq;

namespace Tests;

public class WalletTests
{
    static XElement Wac(string method, string token, params XElement[] parameters) =>
        new XElement("message",
            new XElement("method", new XAttribute("name", method),
                new XElement("credentials", new XAttribute("login", "wac"), new XAttribute("password", "secret")),
                new XElement("params", new XElement("token", new XAttribute("value", token)), parameters)));

    [Fact]
    public void WacRefusesATokenWhoseSignatureDoesNotMatch()
    {
        XElement answer = Site.PostXml("api/casino/callbackWAC", Wac("getBalance", "20261210-5-7-bm90LXRoZS1zaWduYXR1cmU="));

        XElement result = answer.Element("result");
        Assert.Equal("0", result.Attribute("success").Value);
        Assert.Equal("101", result.Element("returnset").Element("errorCode").Attribute("value").Value);
        Assert.Equal("Token Invalido", result.Element("returnset").Element("error").Attribute("value").Value);
    }
}
