// Stand-in for the framework's System.IdentityModel types that Sustainsys.Saml2 (1.x) hands to its callers: the WIF
// metadata model (System.IdentityModel.Metadata), the SAML2 name and id, key identifier clauses and the audience
// restriction. Mono's System.IdentityModel lacks the metadata model and the SAML2 token types, so the product's
// SamlController could not even load there; the library refers to the framework assembly under an alias of its own
// (TalmeVio.csproj), and these plain holders of values stand in its place. Only the members the callers use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Security.Cryptography.X509Certificates;

namespace System.IdentityModel.Metadata
{
	public enum KeyType { Unspecified = 0, Signing }

	public class EntityId
	{
		public EntityId(string id) { Id = id; }
		public string Id { get; }
	}

	public abstract class RoleDescriptor
	{
		public Collection<KeyDescriptor> Keys { get; } = new Collection<KeyDescriptor>();
	}

	public class IdentityProviderSingleSignOnDescriptor : RoleDescriptor
	{
		public Collection<ProtocolEndpoint> SingleSignOnServices { get; } = new Collection<ProtocolEndpoint>();
	}

	public class ProtocolEndpoint
	{
		public ProtocolEndpoint(Uri binding, Uri location) { Binding = binding; Location = location; }
		public Uri Binding { get; }
		public Uri Location { get; }
	}

	public class KeyDescriptor
	{
		public KeyType Use { get; set; }
		public System.IdentityModel.Tokens.SecurityKeyIdentifier KeyInfo { get; } = new System.IdentityModel.Tokens.SecurityKeyIdentifier();
	}

	public class EntityDescriptor
	{
		public EntityId EntityId { get; set; }
		public Collection<RoleDescriptor> RoleDescriptors { get; } = new Collection<RoleDescriptor>();
	}
}

namespace System.IdentityModel.Selectors
{
	public enum AudienceUriMode { Never = 0, Always }
}

namespace System.IdentityModel.Tokens
{
	public abstract class SecurityKeyIdentifierClause { }

	/// <summary>A key named by its certificate's raw data.</summary>
	public class X509RawDataKeyIdentifierClause : SecurityKeyIdentifierClause
	{
		readonly byte[] _rawData;
		public X509RawDataKeyIdentifierClause(X509Certificate2 certificate) : this(certificate.RawData) { }
		public X509RawDataKeyIdentifierClause(byte[] certificateRawData) { _rawData = (byte[])certificateRawData.Clone(); }
		public byte[] GetX509RawData() => (byte[])_rawData.Clone();
	}

	public class SecurityKeyIdentifier : List<SecurityKeyIdentifierClause> { }

	/// <summary>The audiences a response may be meant for; the stand-in accepts no response, so the mode is not kept and nothing is checked.</summary>
	public class AudienceRestriction
	{
		public AudienceRestriction(Selectors.AudienceUriMode audienceMode) { }
		public Collection<Uri> AllowedAudienceUris { get; } = new Collection<Uri>();
	}

	public class Saml2NameIdentifier
	{
		public Saml2NameIdentifier(string name) { Value = name; }
		public string Value { get; }
	}

	public class Saml2Id
	{
		public Saml2Id(string value) { Value = value; }
		public string Value { get; }
	}
}
