/*
 * Defines serializable instructions: an abstract base holding a registry of known types for data
 * contract serialization, a SQL text instruction, a stored procedure instruction with parameter
 * names and values, and a list that is itself an instruction and holds others, so batches can
 * nest. The KnownType attribute names ResolveKnownTypes, so a type added through AddKnownType
 * before serialization becomes resolvable as a subtype.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;


namespace TalmeVio.Data.Access
{
	/// <summary></summary>
	[Serializable]
	[KnownType("ResolveKnownTypes")]
	public abstract class CustomInstruction
	{
		/// <summary>
		/// Static registry shared by every serializer; it starts with the two concrete instruction
		/// types, and SqlInstructionList is not in it.
		/// </summary>
		private static List<Type> _knownTypes = new List<Type> {
			typeof(SqlInstruction),
			typeof(StoredProcedureInstruction),
		};

		/// <summary></summary>
		public static Type[] ResolveKnownTypes()
		{
			// Returns a new array, so types added later do not appear in an array already handed
			// out.
			return _knownTypes.ToArray();
		}

		/// <summary></summary>
		public static void AddKnownType(Type knownType)
		{
			// No duplicate check; adding the same type twice stores it twice.
			_knownTypes.Add(knownType);
		}
	}

	/// <summary></summary>
	[Serializable]
	public class SqlInstructionBase : CustomInstruction
	{
	}

	/// <summary></summary>
	[Serializable]
	public class SqlInstruction : SqlInstructionBase
	{
		/// <summary></summary>
		public SqlInstruction()
		{
		}

		/// <summary></summary>
		public SqlInstruction(string sql)
		{
			Sql = sql;
		}

		/// <summary></summary>
		public string Sql { get; set; }
	}

	/// <summary></summary>
	[Serializable]
	public class StoredProcedureInstruction : SqlInstructionBase
	{
		/// <summary></summary>
		public StoredProcedureInstruction()
		{
		}

		/// <summary></summary>
		public StoredProcedureInstruction(string proc, IEnumerable<object> values)
		{
			ProcedureName = proc;
			// The property initializer has already created the list, so AddRange appends to it; a
			// null values sequence makes AddRange throw.
			ParameterValues.AddRange(values);
		}

		/// <summary></summary>
		public string ProcedureName { get; set; }

		/// <summary></summary>
		public System.Data.CommandType CommandType { get; set; } = System.Data.CommandType.Text;

		/// <summary></summary>
		public List<string> ParameterNames { get; private set; } = new List<string>();

		//Used for stored procedure parameter values.
		/// <summary></summary>
		public List<object> ParameterValues { get; private set; } = new List<object>();
	}

	/// <summary></summary>
	public class SqlInstructionList : SqlInstructionBase, IList<SqlInstructionBase>
	{
		/// <summary>
		/// Backing store; every IList member below delegates to it, keeping List ordering and
		/// exception behaviour.
		/// </summary>
		private List<SqlInstructionBase> _instructions = new List<SqlInstructionBase>();

		/// <summary></summary>
		public SqlInstructionBase this[int index]
		{
			get { return _instructions[index]; }
			set { _instructions[index] = value; }
		}

		/// <summary></summary>
		public int Count { get { return _instructions.Count; } }

		/// <summary></summary>
		public bool IsReadOnly { get { return ((ICollection<SqlInstructionBase>)_instructions).IsReadOnly; } }

		/// <summary></summary>
		public void Add(SqlInstructionBase item)
		{
			_instructions.Add(item);
		}

		/// <summary></summary>
		public void Clear()
		{
			_instructions.Clear();
		}

		/// <summary></summary>
		public bool Contains(SqlInstructionBase item)
		{
			return _instructions.Contains(item);
		}

		/// <summary></summary>
		public void CopyTo(SqlInstructionBase[] array, int arrayIndex)
		{
			_instructions.CopyTo(array, arrayIndex);
		}

		/// <summary></summary>
		public IEnumerator<SqlInstructionBase> GetEnumerator()
		{
			return _instructions.GetEnumerator();
		}

		/// <summary></summary>
		public int IndexOf(SqlInstructionBase item)
		{
			return _instructions.IndexOf(item);
		}

		/// <summary></summary>
		public void Insert(int index, SqlInstructionBase item)
		{
			_instructions.Insert(index, item);
		}

		/// <summary></summary>
		public bool Remove(SqlInstructionBase item)
		{
			return _instructions.Remove(item);
		}

		/// <summary></summary>
		public void RemoveAt(int index)
		{
			_instructions.RemoveAt(index);
		}

		/// <summary>
		/// Explicit non-generic enumerator required by IEnumerable, also taken from the backing
		/// list.
		/// </summary>
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return ((System.Collections.IEnumerable)_instructions).GetEnumerator();
		}
	}
}
