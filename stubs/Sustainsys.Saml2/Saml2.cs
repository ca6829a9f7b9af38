// Stand-in for Sustainsys.Saml2 (SAML2 sign-in), which no registry serves. Identity provider metadata is read from its
// XML and authentication requests are written as SAML2 AuthnRequest XML, but no response is ever accepted: GetClaims
// throws, as Sustainsys.Saml2 does for a response it cannot validate. The System.IdentityModel types it hands over are
// those of IdentityModel.cs beside it.
using System;
using System.Collections.Generic;
using System.IdentityModel.Metadata;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Xml.Linq;
using Sustainsys.Saml2.Configuration;
using Sustainsys.Saml2.Saml2P;
using Sustainsys.Saml2.WebSso;

namespace Sustainsys.Saml2
{
	public class ConfiguredAndLoadedSigningKeysCollection : List<SecurityKeyIdentifierClause>
	{
		public void AddConfiguredKey(SecurityKeyIdentifierClause key) { Add(key); }
		public void AddConfiguredKey(X509Certificate2 certificate) { Add(new X509RawDataKeyIdentifierClause(certificate)); }
	}

	public class IdentityProvider
	{
		public IdentityProvider(EntityId entityId, SPOptions spOptions) { EntityId = entityId; SPOptions = spOptions; }
		public EntityId EntityId { get; }
		public SPOptions SPOptions { get; }
		public bool AllowUnsolicitedAuthnResponse { get; set; }
		public Saml2BindingType Binding { get; set; }
		public bool WantAuthnRequestsSigned { get; set; }
		public ConfiguredAndLoadedSigningKeysCollection SigningKeys { get; } = new ConfiguredAndLoadedSigningKeysCollection();

		public void ReadMetadata(EntityDescriptor metadata)
		{
			// Only the signing keys are taken from the metadata here, whereas Sustainsys.Saml2
			// also takes the single sign-on service URL and binding from it.
			foreach (var idp in metadata.RoleDescriptors.OfType<IdentityProviderSingleSignOnDescriptor>())
				foreach (var key in idp.Keys.Where(k => k.Use == KeyType.Signing))
					SigningKeys.AddRange(key.KeyInfo);
		}

		public Saml2AuthenticationRequest CreateAuthenticateRequest(Saml2Urls saml2Urls)
		{
			// Issuer and DestinationUrl are left null here, so ToXElement writes no Issuer element
			// and no Destination attribute; Sustainsys.Saml2 fills them from the service
			// provider's entity id and the identity provider's sign-on URL.
			return new Saml2AuthenticationRequest { AssertionConsumerServiceUrl = saml2Urls.AssertionConsumerServiceUrl, SigningAlgorithm = SPOptions.SigningAlgorithm };
		}
	}

	public static class XmlHelpers
	{
		/// <summary>Adds an enveloped XML signature made with the certificate's private key.</summary>
		public static void Sign(XmlDocument document, X509Certificate2 certificate, bool includeKeyInfo, string signingAlgorithm)
		{
			var signedXml = new System.Security.Cryptography.Xml.SignedXml(document) { SigningKey = certificate.PrivateKey };
			signedXml.SignedInfo.CanonicalizationMethod = System.Security.Cryptography.Xml.SignedXml.XmlDsigExcC14NTransformUrl;
			signedXml.SignedInfo.SignatureMethod = signingAlgorithm;
			var reference = new System.Security.Cryptography.Xml.Reference("#" + document.DocumentElement.GetAttribute("ID"));
			reference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigEnvelopedSignatureTransform());
			reference.AddTransform(new System.Security.Cryptography.Xml.XmlDsigExcC14NTransform());
			signedXml.AddReference(reference);
			if (includeKeyInfo)
			{
				signedXml.KeyInfo = new System.Security.Cryptography.Xml.KeyInfo();
				signedXml.KeyInfo.AddClause(new System.Security.Cryptography.Xml.KeyInfoX509Data(certificate));
			}
			signedXml.ComputeSignature();
			document.DocumentElement.InsertAfter(document.ImportNode(signedXml.GetXml(), true), document.DocumentElement.FirstChild);
		}
	}

	public static class ClaimsIdentityExtensions
	{
		public static Saml2NameIdentifier ToSaml2NameIdentifier(this ClaimsIdentity identity)
		{
			var claim = identity.FindFirst(ClaimTypes.NameIdentifier);
			return claim == null ? null : new Saml2NameIdentifier(claim.Value);
		}
	}
}

namespace Sustainsys.Saml2.Configuration
{
	public enum SigningBehavior { IfIdpWantAuthnRequestsSigned = 0, Always = 1, Never = 2 }

	public class SPOptions
	{
		public List<X509Certificate2> ServiceCertificates { get; } = new List<X509Certificate2>();
		public SigningBehavior AuthenticateRequestSigningBehavior { get; set; }
		public string SigningAlgorithm { get; set; } = "http://www.w3.org/2001/04/xmldsig-more#rsa-sha256";
		public string MinIncomingSigningAlgorithm { get; set; }
		public IdentityConfiguration SystemIdentityModelIdentityConfiguration { get; } = new IdentityConfiguration();
	}

	public class IdentityConfiguration
	{
		public AudienceRestriction AudienceRestriction { get; set; }
	}

	public class Options
	{
		public Options(SPOptions spOptions) { SPOptions = spOptions; }
		public SPOptions SPOptions { get; }
		public List<IdentityProvider> IdentityProviders { get; } = new List<IdentityProvider>();
	}
}

namespace Sustainsys.Saml2.Metadata
{
	public class ExtendedEntityDescriptor : EntityDescriptor { }

	public static class MetadataLoader
	{
		static readonly XNamespace Md = "urn:oasis:names:tc:SAML:2.0:metadata", Ds = "http://www.w3.org/2000/09/xmldsig#";

		/// <summary>Reads identity provider metadata from a file: the entity id, and each IDPSSODescriptor's single sign-on
		/// services and keys (X.509 certificates).</summary>
		public static ExtendedEntityDescriptor LoadIdp(string metadataLocation)
		{
			var entity = XDocument.Load(metadataLocation).Root;
			var result = new ExtendedEntityDescriptor { EntityId = new EntityId((string)entity.Attribute("entityID")) };
			foreach (var idp in entity.Elements(Md + "IDPSSODescriptor"))
			{
				var role = new IdentityProviderSingleSignOnDescriptor();
				foreach (var sso in idp.Elements(Md + "SingleSignOnService"))
					role.SingleSignOnServices.Add(new ProtocolEndpoint(new Uri((string)sso.Attribute("Binding")), new Uri((string)sso.Attribute("Location"))));
				foreach (var key in idp.Elements(Md + "KeyDescriptor"))
				{
					var descriptor = new KeyDescriptor { Use = (string)key.Attribute("use") == "signing" ? KeyType.Signing : KeyType.Unspecified };
					foreach (var certificate in key.Descendants(Ds + "X509Certificate"))
						descriptor.KeyInfo.Add(new X509RawDataKeyIdentifierClause(Convert.FromBase64String(certificate.Value.Trim())));
					role.Keys.Add(descriptor);
				}
				result.RoleDescriptors.Add(role);
			}
			return result;
		}
	}
}

namespace Sustainsys.Saml2.WebSso
{
	public enum Saml2BindingType { HttpRedirect = 0, HttpPost = 1, Artifact = 2 }

	public class Saml2Urls
	{
		public Saml2Urls(Uri assertionConsumerServiceUrl, Uri signInUrl, Uri applicationUrl)
		{
			AssertionConsumerServiceUrl = assertionConsumerServiceUrl;
			SignInUrl = signInUrl;
			ApplicationUrl = applicationUrl;
		}
		public Uri AssertionConsumerServiceUrl { get; }
		public Uri SignInUrl { get; }
		public Uri ApplicationUrl { get; }
	}
}

namespace Sustainsys.Saml2.Saml2P
{
	public class Saml2ResponseFailedValidationException : Exception
	{
		public Saml2ResponseFailedValidationException(string message) : base(message) { }
	}

	public class Saml2AuthenticationRequest
	{
		private static readonly XNamespace P = "urn:oasis:names:tc:SAML:2.0:protocol", A = "urn:oasis:names:tc:SAML:2.0:assertion";
		public Saml2Id Id { get; } = new Saml2Id("id" + Guid.NewGuid().ToString("N"));
		public EntityId Issuer { get; set; }
		public Uri DestinationUrl { get; set; }
		public Uri AssertionConsumerServiceUrl { get; set; }
		public string SigningAlgorithm { get; set; }

		public XElement ToXElement()
		{
			return new XElement(P + "AuthnRequest",
				new XAttribute(XNamespace.Xmlns + "saml2p", P), new XAttribute(XNamespace.Xmlns + "saml2", A),
				new XAttribute("ID", Id.Value), new XAttribute("Version", "2.0"),
				new XAttribute("IssueInstant", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
				DestinationUrl == null ? null : new XAttribute("Destination", DestinationUrl.OriginalString),
				AssertionConsumerServiceUrl == null ? null : new XAttribute("AssertionConsumerServiceURL", AssertionConsumerServiceUrl.OriginalString),
				Issuer == null ? null : new XElement(A + "Issuer", Issuer.Id));
		}

		public string ToXml() { return ToXElement().ToString(SaveOptions.DisableFormatting); }
	}

	public class Saml2Response
	{
		private static readonly XNamespace A = "urn:oasis:names:tc:SAML:2.0:assertion";
		private Saml2Response(string xml) { Issuer = new EntityId((string)XElement.Parse(xml).Element(A + "Issuer")); }
		public EntityId Issuer { get; }

		public static Saml2Response Read(string xml) { return new Saml2Response(xml); }
		/// <summary>
		/// The expected request id is ignored here, whereas Sustainsys.Saml2 keeps it to check the
		/// response's InResponseTo during validation; since GetClaims throws anyway, no check ever
		/// runs.
		/// </summary>
		public static Saml2Response Read(string xml, Saml2Id expectedInResponseTo) { return new Saml2Response(xml); }

		public IEnumerable<ClaimsIdentity> GetClaims(Options options)
		{
			throw new Saml2ResponseFailedValidationException("The SAML2 response cannot be validated: this stand-in accepts no response.");
		}
	}
}
