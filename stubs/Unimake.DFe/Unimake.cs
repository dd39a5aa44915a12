// Stand-in for the Unimake.DFe library (not served by NuGet here): only the members that src/
// calls, doing the real SOAP 1.2 exchanges over HTTPS with the configured client certificate.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Linq;

namespace Unimake.Business.DFe.Security
{
    public static class ClsX509Certificate2Extension
    {
        /// <summary>Opens the RSA private key and signs one SHA-256 hash, so a token asks for its PIN now.</summary>
        public static void PreparePrivateKeyForInteractivePin(this X509Certificate2 certificate)
        {
            using var key = certificate.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
            key.SignHash(SHA256.HashData(certificate.RawData), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}

namespace Unimake.Business.DFe.Servicos
{
    public class Configuracao
    {
        public X509Certificate2? CertificadoDigital { get; set; }
        public int TimeOutWebServiceConnect { get; set; }
    }

    /// <summary>Posts one message in a SOAP 1.2 envelope and keeps the reply's result element.</summary>
    public abstract class ServicoBase(string conteudoXML, Configuracao configuracao) : IDisposable
    {
        protected XDocument ConteudoXML { get; } = XDocument.Parse(conteudoXML);
        public string RetornoWSString { get; private set; } = "";
        protected abstract string WsdlNamespace { get; }
        protected abstract string Url(bool producao);
        protected abstract string Wrapper { get; }
        protected virtual string DadosMsg => "nfeDadosMsg";
        protected abstract string Retorno { get; }
        protected virtual XElement Mensagem() => ConteudoXML.Root!;

        public void Executar()
        {
            XNamespace soap = "http://www.w3.org/2003/05/soap-envelope", wsdl = WsdlNamespace;
            XElement dados = new(wsdl + DadosMsg, Mensagem());
            if (Wrapper != "") dados = new XElement(wsdl + Wrapper, dados);
            var envelope = new XElement(soap + "Envelope", new XElement(soap + "Body", dados));
            bool producao = ConteudoXML.Descendants().First(e => e.Name.LocalName == "tpAmb").Value == "1";
            using var handler = new HttpClientHandler { ClientCertificateOptions = ClientCertificateOption.Manual };
            handler.ClientCertificates.Add(configuracao.CertificadoDigital!);
            using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(configuracao.TimeOutWebServiceConnect) };
            using var content = new StringContent(envelope.ToString(SaveOptions.DisableFormatting), System.Text.Encoding.UTF8);
            content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/soap+xml; charset=utf-8");
            using var response = http.PostAsync(Url(producao), content).GetAwaiter().GetResult();
            response.EnsureSuccessStatusCode();
            var reply = XDocument.Parse(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            RetornoWSString = reply.Descendants().First(e => e.Name.LocalName == Retorno).ToString(SaveOptions.DisableFormatting);
        }

        public void Dispose() => GC.SuppressFinalize(this);
    }
}

namespace Unimake.Business.DFe.Servicos.NFe
{
    public class DistribuicaoDFe(string conteudoXML, Configuracao configuracao) : ServicoBase(conteudoXML, configuracao)
    {
        protected override string WsdlNamespace => "http://www.portalfiscal.inf.br/nfe/wsdl/NFeDistribuicaoDFe";
        protected override string Wrapper => "nfeDistDFeInteresse";
        protected override string Retorno => "retDistDFeInt";
        protected override string Url(bool producao) => producao ? "https://www1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx" : "https://hom1.nfe.fazenda.gov.br/NFeDistribuicaoDFe/NFeDistribuicaoDFe.asmx";
    }

    public class RecepcaoEvento(string conteudoXML, Configuracao configuracao) : ServicoBase(conteudoXML, configuracao)
    {
        private readonly X509Certificate2 certificado = configuracao.CertificadoDigital!;
        protected override string WsdlNamespace => "http://www.portalfiscal.inf.br/nfe/wsdl/NFeRecepcaoEvento4";
        protected override string Wrapper => "";
        protected override string Retorno => "retEnvEvento";
        protected override string Url(bool producao) => producao ? "https://www.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx" : "https://hom1.nfe.fazenda.gov.br/NFeRecepcaoEvento4/NFeRecepcaoEvento4.asmx";

        /// <summary>Signs each infEvento with an enveloped signature that references its Id.</summary>
        protected override XElement Mensagem()
        {
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(ConteudoXML.ToString(SaveOptions.DisableFormatting));
            using var key = certificado.GetRSAPrivateKey() ?? throw new CryptographicException("The certificate has no RSA private key.");
            foreach (XmlElement evento in document.GetElementsByTagName("evento", "http://www.portalfiscal.inf.br/nfe"))
            {
                var info = (XmlElement)evento.GetElementsByTagName("infEvento", "http://www.portalfiscal.inf.br/nfe")[0]!;
                var signed = new SignedXml(document) { SigningKey = key };
                signed.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
                var reference = new Reference("#" + info.GetAttribute("Id")) { DigestMethod = SignedXml.XmlDsigSHA1Url };
                reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                reference.AddTransform(new XmlDsigC14NTransform());
                signed.AddReference(reference);
                signed.KeyInfo = new KeyInfo();
                signed.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                signed.ComputeSignature();
                evento.AppendChild(document.ImportNode(signed.GetXml(), true));
            }
            return XElement.Parse(document.OuterXml);
        }
    }
}

namespace Unimake.Business.DFe.Servicos.CTe
{
    public class DistribuicaoDFe(string conteudoXML, Configuracao configuracao) : ServicoBase(conteudoXML, configuracao)
    {
        protected override string WsdlNamespace => "http://www.portalfiscal.inf.br/cte/wsdl/CTeDistribuicaoDFe";
        protected override string Wrapper => "cteDistDFeInteresse";
        protected override string DadosMsg => "cteDadosMsg";
        protected override string Retorno => "retDistDFeInt";
        protected override string Url(bool producao) => producao ? "https://www1.cte.fazenda.gov.br/CTeDistribuicaoDFe/CTeDistribuicaoDFe.asmx" : "https://hom1.cte.fazenda.gov.br/CTeDistribuicaoDFe/CTeDistribuicaoDFe.asmx";
    }
}
