/*
 * Handles metadata editing and connection-level service calls for this accessor. User identity
 * comes from token validation, done either locally on the token's claims or by the remote
 * endpoint, and is cached in _tokenInfo. The login options come from a prelogin call, with an
 * older SSO-connections call as the fallback. Model status, module start and service URLs are
 * fetched per connection, and the URLs are cached in its properties. New list members are created
 * through AddListItems, and their attribute values are then written as one refresh submission.
 * Entity attributes may point at other modules through "Module.LineItem" formulas, which
 * ParseItemFormula and GetMeasureInfoFromFormula resolve into a connection and a measure.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Data;
using System.Linq;
using System.IO.Compression;
using System.Globalization;
using Serilog;

using Microsoft.IdentityModel.JsonWebTokens;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TalmeVio.Data;
using TalmeVio.Data.Access;
using TalmeVio.Data.AnalysisServices;
using TalmeVio.Data.PivotDefinition;

using TalmeVio.Data.Dorrilia.GraphQL;
using TalmeVio.Data.Dorrilia.Refresh;
using TalmeVio.Features;
using TalmeVio.Identity.Dorrilia;
using TalmeVio.Resources;
using TalmeVio.Environments.Dorrilia;
using TalmeVio;

namespace TalmeVio.Data.Dorrilia
{
	using DatasetParameters = Dictionary<string, object>;

	public partial class DorriliaDataAccessor
		: HttpJsonDataAccessorBase,
			IMdqDataAccessor<Member, string>
	{
		/// <summary>
		/// Returns null when the measure has no picklist dimension property or it is empty.
		/// Otherwise it prefers a loaded hierarchy whose ANA_ID equals that dimension id and falls
		/// back to looking the members up by the id directly.
		/// </summary>
		private HierarchyMembers GetPicklistMembersForMeasure(Connection conn, string meas)
		{
			if (!GetMeasureProps(conn, meas).TryGetValue(Properties.Dorrilia.Measure.DimensionPicklist, out string dimId) || dimId.IsNullOrEmpty())
				return null;

			var picklistHier = GetHierarchies(conn)
				.FirstOrDefault(h => h["ANA_ID"] == dimId);

			return picklistHier != null
				? GetHierarchyMembers(conn, picklistHier["HIERARCHY_UNIQUE_NAME"])
				: GetHierarchyMembersById(conn, dimId);
		}

		public override void ExecuteWriteback(Connection Conn, IEnumerable<CustomInstruction> Instructions)
		{
			throw new NotImplementedException();
		}

		protected override void DoExecuteWritebackAsync(object args)
		{
			throw new NotImplementedException();
		}

		protected override void ExecuteDataReader(Connection Conn, string Mdx, Action<IDataReader> action)
		{
			throw new NotImplementedException();
		}

		public override UserInformation GetUserInformation(Connection Conn)
		{
			// _tokenInfo is filled on the first call and then reused, so later calls on this
			// instance make no token request.
			if (_tokenInfo == null)
			{
				var (ldClient, ldContext) = GetLdClient();

				if (ldClient.GetBoolFeatureValue("xl3.data.dorriliaJwtValidation", null, ldContext))
				{
					var response = GetToken(Conn, "token/validate");

					var validator = new DorriliaTokenValidator(null, null, null);

					var validationResult = validator.ValidateToken(CurrentEnvironment, response.tokenValue);

					// The status fields are fixed values. Only the claim-derived fields carry data
					// from the token.
					_tokenInfo = new TokenValidateResponse
					{
						status = "SUCCESS",
						statusMessage = "Token validated",
						meta = new AuthMeta(),
						connectionInfo = new ConnectionInfo
						{
							connectionMethod = validationResult.GetClaim("connectionMethod").Value
						},
						tokenInfo = new TokenInfo
						{
							expiresAt = long.Parse(validationResult.GetClaim("exp").Value) * 1000,
							tokenId = validationResult.GetClaim("jti").Value,
							refreshTokenId = validationResult.GetClaim("refreshTokenId").Value
						},
						userInfo = new UserInfo
						{
							userId = validationResult.GetClaim("sub").Value,
							userGuid = validationResult.GetClaim("uid").Value,
							customerGuid = validationResult.GetClaim("tid").Value
						}
					};
				}
				else
				{
					_tokenInfo = JsonRequest<TokenValidateResponse>(Conn, "token/validate");
				}
			}

			return new UserInformation(_tokenInfo.userInfo.userGuid, false);
		}

		public override UserAuthenticationConfiguration GetUserAuthenticationConfig(Connection Conn)
		{
			// Without an ANA_EMAIL property there is no user to look up, so the base configuration
			// is used.
			if (!Conn.Properties.TryGetValue("ANA_EMAIL", out string email))
			{
				return base.GetUserAuthenticationConfig(Conn);
			}

			try
			{
				var request = new SsoPreLoginRequest
				{
					email = email,
					query = "service=" + Uri.EscapeDataString("https://us1a.app.example/home"),
					remember = false
				};

				// Both requests use the private API path with auth switched off, because they run
				// before the user has signed in.
				var privateApiConfig = ToDefaultPrivateApi(MakeConfig(Conn, null, null, addPrivateApiPath: true, addSyncVersion: true));
				privateApiConfig.auth = false;
				privateApiConfig.method = HttpMethod.Post;
				privateApiConfig.data = request;

				var response = JsonRequest<SsoPreLoginResponse>(Conn, "auth/prelogin", privateApiConfig);
				_logger.Information("SsoPreLoginRequest for {email} found {@connections}", email, response);
				// The "Dorrilia Basic" provider means password login is supported. Every other
				// provider becomes an SSO endpoint.
				var basicLogin = response.loginProviders.Any(x => x.name == "Dorrilia Basic");
				// Select is deferred, so CreateSamlSsoEndpoint runs only when the endpoints are
				// enumerated.
				var ssoProviders = response.loginProviders.Where(x => x.name != "Dorrilia Basic").Select(x => CreateSamlSsoEndpoint(x.name));

				return new UserAuthenticationConfiguration(basicLogin, ssoProviders);
			}
			catch (Exception ex)
			{
				_logger.Error(ex, "Error in GetUserAuthenticationConfig using prelogin.");

				var request = new SsoConnectionsRequest
				{
					userEmail = email
				};

				var privateApiConfig = ToDefaultPrivateApi(MakeConfig(Conn, null, null, addPrivateApiPath: true, addSyncVersion: true));
				privateApiConfig.auth = false;
				privateApiConfig.method = HttpMethod.Post;
				privateApiConfig.data = request;

				var connections = JsonRequest<string[]>(Conn, "auth/api/1/sso/connections", privateApiConfig);
				_logger.Information("SsoConnectionsRequest for {email} found {connections}", email, connections);

				return new UserAuthenticationConfiguration(true, connections.Select(c => CreateSamlSsoEndpoint(c)));
			}
		}
		/// <summary>
		/// This makes the full authentication-config request and takes its first SSO endpoint. It
		/// returns null when there is none, after logging a warning.
		/// </summary>
		public override string GetSecurityTokenEndpoint(Connection Conn)
		{
			var ssoEndpoint = GetUserAuthenticationConfig(Conn).SsoEndpoints.FirstOrDefault();
			if (ssoEndpoint == null)
			{
				_logger.Warning("GetSecurityTokenEndpoint found no connections");
			}

			return ssoEndpoint?.Url;
		}
		internal void FireCalculationsCreated(CalculationsCreatedEventArgs e)
		{
			OnCalculationsCreated(e);
		}

		/// <summary>
		/// The first call asks the modelling service for the URLs and stores the JSON under
		/// ANA_URLS. Later calls on the same connection deserialize that stored text instead of
		/// making a request.
		/// </summary>
		private UrlsReponse GetServiceUrls(Connection Conn)
		{
			UrlsReponse response;

			if (Conn.Properties.TryGetValue("ANA_URLS", out string urlsText))
			{
				response = JsonConvert.DeserializeObject<UrlsReponse>(urlsText);
			}
			else
			{
				var config = MakeConfig(Conn);
				config = ToModellingService(config);

				var path = GetModelUrl(Conn, true) + "/url";

				response = JsonRequest<UrlsReponse>(Conn, path, config);

				Conn.Properties["ANA_URLS"] = JsonConvert.SerializeObject(response);
				Conn.Properties.NonPersistedKeys.Add("ANA_URLS");
			}

			return response;
		}

		public override DatabaseStatus GetDatabaseStatus(Connection Conn)
		{
			string p = GetModelUrl(Conn, false) + "/status";

			var config = MakeConfig(Conn);

			try
			{
				var result = JsonRequest<TalmeVio.Data.Dorrilia.Refresh.StatusResponse>(Conn, p, config);
				_logger.Information("The model {conn} status is {@status}", Conn, result.requestStatus);
				// An empty AvailableModelStatuses accepts any step. With {"Ready"} and a
				// currentStep of "Loading", IsAvailable is false.
				var statusOk = !AvailableModelStatuses.Any() || AvailableModelStatuses.Contains(result.requestStatus.currentStep);

				return new DatabaseStatus
				{
					IsAvailable = statusOk,
					Name = result.requestStatus.currentStep,
					Description = result.requestStatus.tooltip
				};
			}
			catch (HttpRequestExceptionWithDetails tex) when (tex.StatusCode == HttpStatusCode.Unauthorized)
			{
				throw;
			}
			catch (Exception ex)
			{
				// Every other failure reports the model as available with an "Unknown" status. A
				// warning is logged only when Net.IsNxxError matches the status code against 500.
				if (ex is HttpRequestExceptionWithDetails texc && Net.IsNxxError(texc.StatusCode, 500))
				{
					_logger.Warning("Model status check failed");
				}
				return new DatabaseStatus
				{
					IsAvailable = true,
					Name = "Unknown",
					Description = "Unknown"
				};
			}
		}
		/// <summary>
		/// Requests the model's modules endpoint and discards the response. Failures are swallowed,
		/// so the caller never sees an error from this call.
		/// </summary>
		public override void StartDataSource(Connection Conn)
		{
			string p = GetModelUrl(Conn, false) + "/modules";

			var config = MakeConfig(Conn);

			try
			{
				JsonRequest<object>(Conn, p, config);
			}
			catch (Exception ex)
			{
				if (ex is HttpRequestExceptionWithDetails texc && Net.IsNxxError(texc.StatusCode, 500))
				{
					_logger.Warning("StartDataSource model start failed");
				}

				// Ignore any exception
			}
		}

		internal LineItemStyle GetLineItemStyle(string name)
		{
			// Any name that is not listed, null included, falls through to the normal style.
			switch (name)
			{
				case "Heading1": return LineItemStyleHeading1;
				case "Heading2": return LineItemStyleHeading2;
				case "Heading3": return LineItemStyleHeading3;
				case "Summary1": return LineItemStyleSummary1;
				case "Summary2": return LineItemStyleSummary2;
				case "Summary3": return LineItemStyleSummary3;

				default: return LineItemStyleNormal;
			}
		}

		/// <summary>
		/// Uses invariant culture so that ids parse the same under any locale. Text that is not a
		/// valid long throws.
		/// </summary>
		internal static long ParseEntityLongId(string s)
		{
			return long.Parse(s, CultureInfo.InvariantCulture);
		}

		protected override void AddLoggingHeaders(RequestConfiguration config, HttpRequestMessage req)
		{
			req.Headers.Add("X-Tracepath", "DorriliaXL");

			// The client app type header is added only to requests whose configuration targets the
			// private API.
			if (IsPrivateApi(config))
			{
				req.Headers.Add("x-cda-client-app-type", CdaAppType);
			}

			base.AddLoggingHeaders(config, req);
		}

		public CreateMemberParameters GetCreateMemberParameters(Connection conn, string levelUniqueName)
		{
			List listProps = GetLevelListProperties(conn, levelUniqueName);

			return GetCreateMemberParameters(conn, listProps);
		}

		/// <summary>
		/// Builds the writable attributes for creating a member at the level described by
		/// levelProps. CODE is always the first attribute.
		/// </summary>
		private CreateMemberParameters GetCreateMemberParameters(Connection conn, List levelProps)
		{
			var hiers = GetHierarchies(conn);

			var hierForEntityType = new Dictionary<long, string>();

			// Maps each list entity-type id to the first non-time hierarchy that declares it as a
			// member class. Later hierarchies with the same id do not replace that entry.
			foreach (var h in hiers.Where(h => int.Parse(h["DIMENSION_TYPE"], CultureInfo.InvariantCulture) != 2/*Time*/))
			{
				var definition = JsonConvert.DeserializeObject<DimensionResponse>(h["ANA_DIMDEF"]);
				foreach (var def in definition.memberClasses)
				{
					var id = long.Parse(def.id, CultureInfo.InvariantCulture);
					if (!hierForEntityType.ContainsKey(id))
					{
						hierForEntityType[id] = h["HIERARCHY_UNIQUE_NAME"];
					}
				}
			}

			var createProps = new CreateMemberParameters
			{
				HasCaption = !levelProps.isNumberedList,
				Attributes =
{
					new CreateMemberAttribute("CODE", "Code", true, DataTypes.String, null, null, null)
				}
			};
			createProps.Attributes.AddRange(
				levelProps.properties.Where(p =>
				{
					// An ENTITY property with a formula is writable only when the line item it
					// points to has no formula of its own. A lookup error excludes it. TEXT and
					// NUMBER are writable only without a formula, and every other data type is
					// dropped, so only these three types reach the Select below.
					switch (p.format.dataType)
					{
						case "ENTITY":
							if (!string.IsNullOrEmpty(p.formula))
							{
								try
								{
									var (connForProps, measure) = GetMeasureInfoFromFormula(conn, p.formula);
									EnsureMeasureExtendedMetadataExists(connForProps);
									return string.IsNullOrEmpty(GetMeasureProp(connForProps, measure, Properties.Dorrilia.Measure.Formula));
								}
								catch (Exception ex)
								{
									_logger.Error(ex, "Error finding if Entity is writable.");
									return false;
								}
							}
							return true;
						case "TEXT":
						case "NUMBER":
							return string.IsNullOrEmpty(p.formula);
					}

					return false;
				})
				.Select(p =>
					{
						string code = p.entityLongId.ToString(CultureInfo.InvariantCulture);
						string name = p.name;

						switch (p.format.dataType)
						{
							case "ENTITY":
								string hier;
								long listType = p.format.list.entityLongId;
								string memClass = listType.ToString(CultureInfo.InvariantCulture);
								Connection lsConn = null;
								Connection moduleConn = null;
								// When the entity type's hierarchy is loaded on this connection,
								// it is used directly. Otherwise a copy of the connection is
								// pointed at the module that applies to that dimension, and the
								// hierarchy name is built from the dimension name.
								if (hierForEntityType.TryGetValue(listType, out hier))
								{
									lsConn = conn;
								}
								else
								{
									var module = GetModuleForDimension(conn, listType);
									moduleConn = new Connection();
									moduleConn.CopyFrom(conn);
									moduleConn.Cube = new StringVariable(module.entityLongId.ToString(CultureInfo.InvariantCulture));
									moduleConn.Properties["XL3_CUBE_CAPTION"] = module.name;
									var dim = module.AppliesTo.First(d => d.entityLongId == listType);
									hier = FixUniqueNameParts(dim.name, dim.name);
									lsConn = moduleConn;
								}
								var firstLevel = GetHierarchyMemberNavigator(lsConn, hier).GetAllMembers();
								// The first member is the ALL_MEMBER, so skip it if it exists.
								if (GetHierProp(lsConn, hier, "ALL_MEMBER") != null)
								{
									firstLevel = firstLevel.Skip(1);
								}
								// The level is taken from the first member whose CLASS equals the
								// entity-type id. It stays null when no member matches.
								var firstMember = firstLevel.FirstOrDefault(m => GetMemberProp(lsConn, GetMemberUniqueName(hier, m), "CLASS") == memClass);

								string levelUniqueName = null;
								if (firstMember != null)
								{
									levelUniqueName = GetMemberProp(lsConn, GetMemberUniqueName(hier, firstMember), "LEVEL_UNIQUE_NAME");
								}

								// moduleConn is null when the hierarchy lives on the caller's
								// connection. CreateMember relies on that through its "?? Conn"
								// fallback.
								return new CreateMemberAttribute(code, name, true, DataTypes.String, hier, levelUniqueName, moduleConn);
							case "TEXT":
								return new CreateMemberAttribute(code, name, true, DataTypes.String, null, null, null);
							case "NUMBER":
								return new CreateMemberAttribute(code, name, true, DataTypes.Numeric, null, null, null);
						}

						throw new NotImplementedException();
					})
				);

			return createProps;
		}

		public void CreateCube(Connection Conn, PivotDefinition.Cube Cube)
		{
			throw new NotImplementedException();
		}

		public void CreateMember(Connection Conn, PivotDefinition.Member Member, string RelativeTo, bool InsertBefore)
		{
			throw new NotImplementedException();
		}

		public void CreateMember(Connection Conn, PivotDefinition.Member Member, string Parent, string Before)
		{
			if (Before != null) { throw new NotImplementedException(); }

			// The new item joins the parent's hierarchy. Its attribute values belong to the level
			// one below the parent, so a parent at LEVEL_NUMBER 0 uses the properties of level 1.
			var pProps = GetMemberProps(Conn, Parent);
			string hier = pProps["HIERARCHY_UNIQUE_NAME"];
			var hierDetail = GetHierProps(Conn, hier);

			object code = null;
			// CODE is passed when the item is created, so it is left out of the cell edits below.
			Member.Attributes?.TryGetValue("CODE", out code);

			var newItem = AddListItem(Conn, hier, Parent, Member.Caption, code?.ToString());

			var attributes = Member.Attributes?.Where(x => x.Key != "CODE" && x.Value != null);
			if (attributes?.Any() == true)
			{
				int pLevel = int.Parse(pProps["LEVEL_NUMBER"], CultureInfo.InvariantCulture);
				var levelProps = GetLevelListProperties(Conn, hier, pLevel + 1);

				var createProps = GetCreateMemberParameters(Conn, levelProps);

				var request = CreateRefreshRequest(Conn);
				request.requestType = "VIEW_REQUEST_SET";
				request.submissions = new List<Submission>
{
					new Submission
					{
						operation = "EDIT",
						workspaceId = request.workspaceId,
						cellChanges = attributes.Select(prop =>
						{
							CellChange edit = null;
							try
							{
								var listProp = levelProps.properties.FirstOrDefault(x => x.entityLongId.ToString(CultureInfo.InvariantCulture) == prop.Key);
								edit = new CellChange
								{
									modelId = request.modelId,
									noCurrentValue = true,
									entityLongIds = new long[] { levelProps.entityLongId, newItem.entityLongId, long.Parse(prop.Key, CultureInfo.InvariantCulture) }
								};

								switch (listProp?.format?.dataType)
								{
									case "NUMBER":
										edit.asText = false;
										edit.newValue = Convert.ToDouble(prop.Value, CultureInfo.InvariantCulture);
										break;
									case "ENTITY":
										var createAttr = createProps.Attributes.FirstOrDefault(x => x.Name == listProp.entityLongId.ToString(CultureInfo.InvariantCulture));
										var connForEnt = createAttr.Connection ?? Conn;
										// The attribute value is treated as a member unique name,
										// and its caption is what gets written as text.
										var entCapt = GetMemberProp(connForEnt, prop.Value.ToString(), "MEMBER_CAPTION");
										edit.asText = true;
										edit.newText = entCapt;
										if (string.IsNullOrEmpty(listProp.formula))
										{
											break;
										}
										// A formula-backed entity property is written into its
										// source line item instead, addressed as [module id, new
										// item id, line item key].
										var (parentConn, lineItem) = GetMeasureInfoFromFormula(Conn, listProp.formula);
										var moduleId = parentConn.Cube.Value;
										var lineItemId = GetMemberProp(parentConn, lineItem, "MEMBER_KEY");
										edit.entityLongIds = new long[] { long.Parse(moduleId, CultureInfo.InvariantCulture), newItem.entityLongId, long.Parse(lineItemId, CultureInfo.InvariantCulture) };
										break;
									case "TEXT":
									default:
										edit.asText = true;
										edit.newText = prop.Value.ToString();
										break;
								}
							}
							catch (Exception ex)
							{
								_logger.Error(ex, "Error creating prop {0}", prop.Key);
								edit = null;
							}

							return edit;
						})
						.Where(x => x != null)
						.ToArray()
					}
				};

				var requestData = new RequestConfiguration
				{
					method = HttpMethod.Post,
					data = request
				};

				var url = GetRefreshUrl(Conn);

				JsonRefreshRequest(Conn, url, requestData);
			}

			// Clearing the cached members after the writes, and then refreshing stale data, lets
			// later reads see the new item.
			ClearHierarchyMembersCache(Conn, hierDetail["ANA_ID"]);

			RefreshStales(Conn);
		}

		/// <summary>
		/// Resolves a "Module.LineItem" formula by matching the module against cube captions and
		/// the line item against measure captions on a copy of the connection, leaving the caller's
		/// connection unchanged. Each step that fails throws with the name it could not find.
		/// </summary>
		private (Connection, string) GetMeasureInfoFromFormula(Connection conn, string formula)
		{
			var (module, item) = ParseItemFormula(formula);
			if (module == null)
			{
				throw new Exception($"Could not parse formula {formula}.");
			}

			var cube = GetCubes(conn)
				.Where(c => c["CUBE_CAPTION"] == module)
				.Select(c => c["CUBE_NAME"])
				.FirstOrDefault();
			if (cube == null)
			{
				throw new Exception($"Could not find module {module}.");
			}
			var lineItemConn = new Connection();
			lineItemConn.CopyFrom(conn);
			lineItemConn.Cube = new StringVariable(cube);
			var lineItem = GetMeasures(lineItemConn)
				.Where(li => li["MEASURE_CAPTION"] == item)
				.Select(li => li["MEASURE_UNIQUE_NAME"])
				.FirstOrDefault();
			if (lineItem == null)
			{
				throw new Exception($"Could not find lineItem {item}.");
			}

			return (lineItemConn, lineItem);
		}

		public void DeleteCube(Connection Conn, bool deleteDimensions)
		{
			throw new NotImplementedException();
		}

		public void DeleteMember(Connection Conn, string Member)
		{
			throw new NotImplementedException();
		}

		public void EnsureMembersExist(Connection conn, PivotDefinition.Member Member, string idAttr)
		{
			throw new NotImplementedException();
		}

		public void MoveMember(Connection Conn, string uniqueName, string RelativeTo, bool InsertBefore, bool KeepDuplicate)
		{
			throw new NotImplementedException();
		}

		public void MoveMember(Connection Conn, string uniqueName, string Parent, string Before, bool KeepDuplicate)
		{
			throw new NotImplementedException();
		}
		/// <summary>
		/// Splits at the first dot outside single quotes. For "'Sales.Q1'.Revenue" the dot at index
		/// 6 is quoted, so the split is at index 10, giving ("Sales.Q1", "Revenue"). A formula with
		/// no unquoted dot yields (null, null).
		/// </summary>
		private static (string, string) ParseItemFormula(string formula)
		{
			bool insideQuotes = false;
			int dot = -1;
			for (int i = 0; i < formula.Length && dot == -1; i++)
			{
				switch (formula[i])
				{
					case '\'':
						// A doubled quote toggles the state twice, so escaped quotes inside a name
						// leave the quoting state unchanged.
						insideQuotes = !insideQuotes;
						break;
					case '.':
						if (!insideQuotes)
						{
							dot = i;
						}
						break;
				}
			}

			if (dot != -1)
			{
				var moduleName = formula.Substring(0, dot);
				var lineItemName = formula.Substring(dot + 1);

				return (UnescapeName(moduleName), UnescapeName(lineItemName));
			}

			return (null, null);
		}

		/// <summary>
		/// Wraps the name in quotes and doubles any inner quotes: Q1 'Plan' becomes 'Q1 ''Plan'''.
		/// UnescapeName reverses this.
		/// </summary>
		private static string EscapeName(string name)
		{
			return "'" + name.Replace("'", "''") + "'";
		}

		private static string UnescapeName(string name)
		{
			// A name is unwrapped only when it both starts and ends with a quote. Bare names are
			// returned as they are.
			if (name[0] == '\'' && name[name.Length - 1] == '\'')
			{
				return name.Substring(1, name.Length - 2).Replace("''", "'");
			}

			return name;
		}

		private global::GraphQL.Client.Http.GraphQLHttpClient GetGraphQLClient(Uri uri)
		{
			string uris = uri.ToString();

			// One client is kept per URI string in _graphQLClients, so repeated calls for the same
			// endpoint share it.
			return _graphQLClients.GetOrAdd(uris, u => new global::GraphQL.Client.Http.GraphQLHttpClient(new Uri(u), new global::GraphQL.Client.Serializer.Newtonsoft.NewtonsoftJsonSerializer(), Net.GetHttpClient(true, false)));
		}

		private ListItem AddListItem(Connection conn, string hierarchy, string parent, string name, string code = null)
		{
			// Sends a one-item batch and returns its only result.
			return AddListItems(conn, hierarchy, parent, new[] { (name, code) })[0];
		}
	}
}
