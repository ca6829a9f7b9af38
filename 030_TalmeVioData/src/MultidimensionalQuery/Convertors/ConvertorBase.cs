/*
 * Shared helpers for convertors that all read their state from one parent
 * ReportToTupleQueryConvertor. Report captions are resolved to members through a fixed sequence of
 * checks, and the first match wins: an MDX colon member, a DAX colon measure, a session
 * calculation, an MDX colon definition, and then a validated caption. A validated caption becomes
 * a key, which is resolved as a calculation, the no-selection member or a hierarchy member.
 * CombineSets merges two member lists in place.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TalmeVio.Data.Access;
using TalmeVio.Data.ReportDefinition;

namespace TalmeVio.Data.MultidimensionalQuery.Convertors
{
	internal abstract class ConvertorBase<TMember, TKey> where
		TMember : IMember<TKey> where
		TKey : IEquatable<TKey>
	{
		protected ReportToTupleQueryConvertor<TMember, TKey> _convertor;


		protected IDataAccessor Accessor
		{
			get { return _convertor.Accessor; }
		}

		protected Connection Connection
		{
			get { return _convertor.Connection; }
		}

		protected Report Report
		{
			get { return _convertor.Report; }
		}

		protected ITalmeVioLogger Logger
		{
			get { return _convertor.Logger; }
		}

		internal ConvertorBase(ReportToTupleQueryConvertor<TMember, TKey> convertor)
		{
			_convertor = convertor;
		}


		protected TKey GetKeyFromUniqueName(string hierUn, string un)
		{
			// Calculations are checked first, so their names never reach the server key lookup. A
			// failure in that lookup is rethrown as a MetadataException that names the member.
			if (_convertor.TryGetCalculation(un, out TMember calcMem))
			{
				return calcMem.Key;
			}
			else
			{
				try { return _convertor.GetKeyFromUniqueName(hierUn, un); }
				catch (Exception ex)
				{ throw new MetadataException($"Could not find the member {un}", ex); }
			}
		}

		protected TMember GetMemberFromCaption(string dim, string cap, CustomSelectionItem.MemberModes mode, HierarchyMembers<TMember, TKey> hierMems, bool allowNoSelectionMember = false)
		{
			// Both colon forms create a new calculated member and register it on the parent
			// convertor before returning it.
			if (Mdx.MdxParser.IsMdxColonMember(cap, out var name, out var expr))
			{
				TMember calcMem = _convertor.CreateCalculatedMember(expr);
				string uniqueName = Accessor.FixMemberName(expr, dim);
				_convertor.RegisterCalculatedMember(calcMem, name, uniqueName);
				return calcMem;
			}

			if (Accessor.IsDaxColonMeasure(cap, out name, out expr))
			{
				TMember calcMem = _convertor.CreateCalculatedMember(name);
				var ncn = new ServerCalculatedMember() { Caption = name, Mdx = expr };
				_convertor.RegisterNativeCalculatedMember(calcMem, ncn);
				return calcMem;
			}

			if (IsSessionCalculation(dim, cap, out var sessMem))
			{
				return _convertor.EnsureSessionCalculationIsRegistered(sessMem);
			}

			if (IsMdxColonDef(cap, out TMember calcMemFromDef))
			{
				return calcMemFromDef;
			}

			string un = Accessor.ValidateCaption(Connection, dim, cap, mode);
			TKey key = GetKeyFromUniqueName(dim, un);

			// A key that is not a calculation but is the no-selection key gives NoSelectionMember
			// only when allowNoSelectionMember is set, and default otherwise. Any other key must
			// exist in hierMems, or a MetadataException is thrown.
			if (!_convertor.IsCalculation(key, out TMember member))
			{
				if (_convertor.IsNoSelection(key))
				{
					member = allowNoSelectionMember ? _convertor.NoSelectionMember : default(TMember);
				}
				else if (!hierMems.memberLookupByKey.TryGetValue(key, out member))
				{
					throw new MetadataException($"Could not find {cap} ({key}) in {dim}.");
				}
			}

			return member;
		}

		private bool IsSessionCalculation(string dim, string cap, out SessionMember sessMem)
		{
			if (_convertor.SessionCalculations.Count == 0)
			{
				sessMem = null;
				return false;
			}

			// The hierarchy must match exactly with ==. The caption can then match either the
			// cubeless unique name, using UniqueNameComparer, or the session member's caption,
			// using CaptionComparer.
			sessMem = _convertor.SessionCalculations.Values.OfType<SessionMember>().FirstOrDefault(sm =>
			sm.HierarchyUniqueName == dim && (
			_convertor.UniqueNameComparer.Equals(sm.GetCubelessCalculatedUniqueName(), cap) ||
			_convertor.CaptionComparer.Equals(sm.Caption, cap)));
			return sessMem != null;
		}

		private bool IsMdxColonDef(string cap, out TMember calcMem)
		{
			if (_convertor.Calculations.Count == 0)
			{
				calcMem = default(TMember);
				return false;
			}

			// The caption is turned into a unique name under this fixed hierarchy name and
			// compared with each registered calculation's unique name. When nothing matches,
			// FirstOrDefault returns a default pair whose Key is null, as checked by IsNull.
			string calcDummyUn = Accessor.FixMemberName(cap, "[XL3MdxColonDefs]");
			var pair = _convertor.Calculations.FirstOrDefault(p => _convertor.UniqueNameComparer.Equals(p.Value.UniqueName, calcDummyUn));
			calcMem = pair.Key;
			return !_convertor.IsNull(calcMem);
		}

		/// <summary>
		/// leftSet is changed in place and also returned. Membership uses List.Contains, so
		/// TMember's default equality applies. For left [A,B] and right [B,C], the results are:
		/// Union [A,B,C], UnionAll [A,B,B,C], Intersection [B], and Exclude [A].
		/// </summary>
		protected List<TMember> CombineSets(List<TMember> leftSet, List<TMember> rightSet, SetFunctionCombinationModes combinationMode)
		{
			switch (combinationMode)
			{
			case SetFunctionCombinationModes.Union:
				leftSet.AddRange(rightSet.Where(r => !leftSet.Contains(r)));
				break;

			case SetFunctionCombinationModes.UnionAll:
				leftSet.AddRange(rightSet);
				break;

			case SetFunctionCombinationModes.Intersection:
				leftSet.RemoveAll(l => !rightSet.Contains(l));
				break;

			case SetFunctionCombinationModes.Exclude:
				leftSet.RemoveAll(l => rightSet.Contains(l));
				break;

			default:
				throw new NotImplementedException($"'{combinationMode}' is not a recognised {nameof(combinationMode)}.");
			}

			return leftSet;
		}

	}
}
