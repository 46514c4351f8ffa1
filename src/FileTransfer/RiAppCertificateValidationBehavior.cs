/*
 * Plugs a custom server certificate check into a WCF client endpoint. The extension element lets
 * configuration attach RiAppCertificateValidationBehavior. Its ApplyClientBehavior switches the
 * endpoint's ClientCredentials to custom validation with RiAppCertificateValidator. That validator
 * accepts a certificate only if its Subject equals the fixed subject string.
 * FileTransferClient.ConnectToServer refuses a factory whose endpoint lacks this behavior.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace NetFileLib.Wcf.Client
{
  /// <summary>
  /// Lets the behavior be named in configuration; WCF calls CreateBehavior to get a new instance.
  /// </summary>
  public class RiAppCertificateValidationBehaviorExtensionElement : BehaviorExtensionElement
  {
    public override Type BehaviorType
    {
      get
      {
        return typeof(RiAppCertificateValidationBehavior);
      }
    }

    protected override object CreateBehavior()
    {
      return new RiAppCertificateValidationBehavior();
    }
  }


  /// <summary>Makes the client validate the server's certificate with RiAppCertificateValidator.</summary>
  public class RiAppCertificateValidationBehavior : IEndpointBehavior
  {
    public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
      ClientCredentials credentials = endpoint.Behaviors.Find<ClientCredentials>();
      credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.Custom;
      credentials.ServiceCertificate.Authentication.CustomCertificateValidator = new RiAppCertificateValidator();
    }

    public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
    {
    }

    public void Validate(ServiceEndpoint endpoint)
    {
    }
  }


  public class RiAppCertificateValidator : X509CertificateValidator
  {
    public const string RiServerCertificateSubject = "CN=RiServerCertificate";

    public override void Validate(X509Certificate2 certificate)
    {
      // This is an exact, case-sensitive match on the whole Subject, so a certificate whose
      // subject carries any other component besides that CN fails.
      if (certificate.Subject != RiServerCertificateSubject)
        throw new SecurityTokenValidationException("Certificate validation failed.");
    }
  }
}
