/*
 * Acts as a SAML2 service provider built on Sustainsys.Saml2. The constructor must run first: it
 * loads the identity provider's metadata from basePath and records its redirect and POST endpoints
 * and signing keys. When a certificate password is given, it also loads certificate.pfx for
 * signing requests. GetAuthRequest produces the AuthnRequest XML and hands back its id. Passing
 * that id to ValidateResponse ties the response to the request; ValidateResponse then fills
 * Identity and Claims.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Metadata;
using System.IdentityModel.Tokens;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Sustainsys.Saml2;
using Sustainsys.Saml2.Configuration;
using Sustainsys.Saml2.Metadata;
using Sustainsys.Saml2.Saml2P;
using Sustainsys.Saml2.WebSso;


namespace TalmeVio.Web.Auth
{
    public class SamlController
    {
        /// <summary>
        /// Built from the metadata; its configured signing keys are what ValidateResponse checks
        /// response signatures against.
        /// </summary>
        private IdentityProvider _provider;

        private X509Certificate2 _cert;
        private bool _signRequests;
        private string _entityID;

        private ExtendedEntityDescriptor _metadata;

        public SamlController(string ssoEndpoint, string certificatePassword, string basePath, string entityID)
        {
            _metadata = MetadataLoader.LoadIdp(basePath + "/authidentity.xml");

            SPOptions options = new SPOptions();
            // A non-empty password turns on request signing. With an empty or null password the
            // pfx is never loaded and _cert stays null.
            _signRequests = !string.IsNullOrEmpty(certificatePassword);
            _entityID = entityID;

            _provider = new IdentityProvider(_metadata.EntityId, options);
            // Permits IdP-initiated responses, which is what lets ValidateResponse work without a
            // request id.
            _provider.AllowUnsolicitedAuthnResponse = true;
            _provider.Binding = Saml2BindingType.HttpRedirect;


            if (_signRequests)
            {
                _cert = new X509Certificate2(basePath + "/certificate.pfx", certificatePassword);
                options.ServiceCertificates.Add(_cert);

                options.AuthenticateRequestSigningBehavior = SigningBehavior.Always;

                _provider.WantAuthnRequestsSigned = true;
            }


            // Only the first IdP SSO descriptor is used. Without one, RedirectUrl, PostbackUrl and
            // the signing keys all stay unset.
            if (_metadata.RoleDescriptors.FirstOrDefault(r => r is IdentityProviderSingleSignOnDescriptor) is IdentityProviderSingleSignOnDescriptor idp)
            {
                // An explicit endpoint overrides the metadata's redirect location.
                if (!string.IsNullOrEmpty(ssoEndpoint))
                {
                    RedirectUrl = ssoEndpoint;
                }
                else
                {
                    // This binding match is exact and case-sensitive, while the POST lookup below
                    // ignores case.
                    var srv = idp.SingleSignOnServices.FirstOrDefault(srv => srv.Binding.AbsoluteUri == "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Redirect");
                    if (srv != null)
                    {
                        RedirectUrl = srv.Location.AbsoluteUri;
                    }
                }

                var postsrv = idp.SingleSignOnServices.FirstOrDefault(srv => String.Compare(srv.Binding.AbsoluteUri, "urn:oasis:names:tc:SAML:2.0:bindings:HTTP-Post", true) == 0);
                if (postsrv != null)
                {
                    PostbackUrl = postsrv.Location.AbsoluteUri;
                }

                foreach (var rr in idp.Keys)
                {
                    // Key descriptors whose use is anything other than Signing, including
                    // unspecified, are ignored.
                    if (rr.Use == KeyType.Signing)
                    {
                        var key = rr.KeyInfo.FirstOrDefault(key => key is X509RawDataKeyIdentifierClause);
                        if (key != null)
                        {
                            _provider.SigningKeys.AddConfiguredKey(key);
                        }
                        else if (rr.KeyInfo.Count > 0 && rr.KeyInfo[0] is X509RawDataKeyIdentifierClause)
                        {
                            var cert = new X509Certificate2((rr.KeyInfo[0] as X509RawDataKeyIdentifierClause).GetX509RawData());
                            _provider.SigningKeys.AddConfiguredKey(cert);
                        }
                    }
                }
            }
        }

        public string GetAuthRequest(string url, out string id)
        {
            // The first two Saml2Urls arguments both point at /webform/auth.aspx under the given
            // base url; the third is the base itself.
            var authnRequest = _provider.CreateAuthenticateRequest(new Saml2Urls(new Uri(url + "/webform/auth.aspx"), new Uri(url + "/webform/auth.aspx"), new Uri(url)));
            authnRequest.Issuer = new EntityId(_entityID);

            // The caller keeps this id and passes it to ValidateResponse so the response's
            // InResponseTo can be matched.
            id = authnRequest.Id.Value;

            // The signed form is produced only when signing is on and the metadata has a POST
            // endpoint. Otherwise the plain XML is returned.
            if (_signRequests && !string.IsNullOrEmpty(PostbackUrl))
            {
                // Set before signing, since the signature covers the whole request element
                // including Destination.
                authnRequest.DestinationUrl = new Uri(PostbackUrl);
                System.Xml.Linq.XElement e = authnRequest.ToXElement();
                XmlDocument doc = new XmlDocument();
                doc.Load(e.CreateReader());
                XmlHelpers.Sign(doc, _cert, true, authnRequest.SigningAlgorithm);

                using (StringWriter stringWriter = new StringWriter())
                {
                    // The XML declaration is omitted so the returned string starts with the
                    // request element itself.
                    using (var xw = XmlWriter.Create(stringWriter, new XmlWriterSettings() { OmitXmlDeclaration = true }))
                    {   
                        doc.WriteTo(xw);
                        xw.Flush();
                        return stringWriter.GetStringBuilder().ToString();
                    }
                }
            }
            else
            {
                return authnRequest.ToXml();
            }
        }

        public void ProcessArtifactRepsonse(string val)
        { 

        }

        public string PostbackUrl { get; private set; }
        public string RedirectUrl { get; private set; }

        public void ValidateResponse(string xml, string id = null)
        {
            Saml2Response response;

            if (!string.IsNullOrEmpty(id))
            {
                // With an id the response must answer that request. Without one, any response is
                // read, relying on unsolicited responses being allowed.
                response = Saml2Response.Read(xml, new Saml2Id(id));
            }
            else
            {
                response = Saml2Response.Read(xml);
            }

            // Fresh options are created on every call, independent of the ones built in the
            // constructor.
            SPOptions options = new SPOptions();

            var config = new Sustainsys.Saml2.Configuration.Options(options);
            config.IdentityProviders.Add(_provider);

            options.MinIncomingSigningAlgorithm = "http://www.w3.org/2000/09/xmldsig#rsa-sha1"; //sha1
            // With an entity ID the assertion must name it as audience; without one the audience
            // check is switched off.
            if (!string.IsNullOrEmpty(_entityID))
            {
                var audienceRestriction = new System.IdentityModel.Tokens.AudienceRestriction(System.IdentityModel.Selectors.AudienceUriMode.Always);
                audienceRestriction.AllowedAudienceUris.Add(new Uri(_entityID, UriKind.RelativeOrAbsolute));
                options.SystemIdentityModelIdentityConfiguration.AudienceRestriction = audienceRestriction;
            }
            else
            {
                options.SystemIdentityModelIdentityConfiguration.AudienceRestriction = new System.IdentityModel.Tokens.AudienceRestriction(System.IdentityModel.Selectors.AudienceUriMode.Never);
            }

            // When the response names a different issuer, a second provider is built from the same
            // metadata under that issuer's name, so the keys in the file still verify it.
            // _metadata.EntityId keeps the new value afterwards, while ProviderName still reports
            // the original.
            if (response.Issuer.Id != _provider.EntityId.Id)
            {
                var prov = new IdentityProvider(response.Issuer, new SPOptions());
                _metadata.EntityId = response.Issuer;
                prov.ReadMetadata(_metadata);

                config.IdentityProviders.Add(prov);
            }

            // GetClaims validates the response and throws on failure. Only the first identity is
            // used. No identity leaves Identity and Claims as they were, which is null on a first
            // call.
            var identity = response.GetClaims(config).FirstOrDefault();
            if (identity != null)
            {
                Identity = identity.ToSaml2NameIdentifier();

                // Keys ignore case, and a repeated claim type gets its values joined with "~";
                // e.g. roles "a" then "b" give "a~b", the same format FindClaim uses for JWTs.
                Claims = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var claim in identity.Claims)
                {
                    if (Claims.ContainsKey(claim.Type))
                    {
                        Claims[claim.Type] = Claims[claim.Type] + "~" + claim.Value;
                    }
                    else
                    {
                        Claims[claim.Type] = claim.Value;
                    }
                }
            }
        }

        public Dictionary<string, string> Claims { get; private set; }

        public string ProviderName
        {
            get
            {
                // Always the entity ID from the metadata file, even after a response from another
                // issuer was accepted.
                return _provider.EntityId.Id;
            }
        } 

        public Saml2NameIdentifier Identity { get; private set; }
    }
}
