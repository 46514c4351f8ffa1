/*
 * Checks that RiAppCertificateValidator accepts the expected server certificate and rejects
 * another one. It also checks that the "FileTransferService_NET.TCP" endpoint configuration
 * installs that validator on a channel factory. Finally, it checks that ConnectToServer refuses a
 * plain http address with a SecurityException.
 */
using System;
using System.IdentityModel.Tokens;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using NetFileLib.Wcf;
using NetFileLib.Wcf.Client;
using Xunit;

namespace NetFileLib.Tests
{
  public class CertificateValidationTests
  {
    [Fact]
    public void ValidatorAcceptsOnlyTheRiServerCertificate()
    {
      RiAppCertificateValidator validator = new RiAppCertificateValidator();
      // Acceptance means Validate returns without throwing.
      validator.Validate(new X509Certificate2("Data/RiServerCertificate.cer"));
      Assert.Throws<SecurityTokenValidationException>(() => validator.Validate(new X509Certificate2("Data/OtherServer.cer")));
    }

    [Fact]
    public void ConfiguredEndpointInstallsTheValidator()
    {
      TcpListener listener = new TcpListener(IPAddress.Loopback, 0); // Mono's channel connects as it is created
      listener.Start();
      // Port 0 lets the listener pick a free port, which the endpoint address then uses.
      ChannelFactory<IFileTransferService> factory = new ChannelFactory<IFileTransferService>("FileTransferService_NET.TCP",
        new EndpointAddress("net.tcp://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/FileTransferService"));
      // Creating a channel opens the factory, so the configured credentials are in place before
      // the assertion.
      factory.CreateChannel();
      listener.Stop();
      Assert.IsType<RiAppCertificateValidator>(factory.Credentials.ServiceCertificate.Authentication.CustomCertificateValidator);
      // Abort releases the factory without a closing exchange.
      factory.Abort();
    }

    [Fact]
    public void ConnectToServerRefusesAnEndpointWithoutTransportSecurity()
    {
      Assert.Throws<SecurityException>(() =>
        new FileTransferClient().ConnectToServer("http://localhost:8736/FileTransferService", TimeSpan.FromSeconds(10)));
    }
  }
}
