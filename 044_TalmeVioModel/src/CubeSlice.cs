/*
 * Maps variables to variables in a Dictionary while also letting callers use plain strings as
 * keys. A string overload looks for an existing key that is a StringVariable whose Value equals
 * the string, scanning all keys. Among the string overloads, only the setter and Add create keys.
 * Keys of other IVariable types are invisible to the string overloads.
 */
using System.Collections.Generic;
using System.Linq;

using TalmeVio.Extensions;
using TalmeVio.Xml.Serialization;
using System.CodeDom.Compiler;
using TalmeVio.Xml;
using TalmeVio.Data;


namespace TalmeVio.Model
{
    public class CubeSlice : Dictionary<IVariable<string>, IVariable<string>>
    {
        public CubeSlice() : base()
        {

        }

        public CubeSlice(Dictionary<IVariable<string>, IVariable<string>> baseDict) : base(baseDict)
        {

        }

        /// <summary>
        /// Each string key is wrapped in a new StringVariable, and the values are kept as they are.
        /// </summary>
        public CubeSlice(Dictionary<string, IVariable<string>> baseDict) : base(baseDict.ToDictionary((k) => { return (IVariable<string>) new StringVariable(k.Key); }, (v) => { return v.Value; }))
        {

        }

        /// <summary>
        /// Unlike the base indexer, reading a missing string key returns null instead of throwing,
        /// and writing one adds a new StringVariable key.
        /// </summary>
        public new IVariable<string> this[string key] {
            get {
                var realKey = GetKeyByString(key);
                if (realKey == null) 
                    return null;
                return base[realKey]; 
            }
            set
            {
                var realKey = GetKeyByString(key);
                if (realKey == null)
                    base[new StringVariable(key)] = value;
                else
                    base[realKey] = value; 
            }
        }

        private IVariable<string> GetKeyByString(string key) //IVariables may have multiple keys. We use this to correct test for StringVariables.
        {
            return (from k in Keys where k is StringVariable && k.Value == key select k).FirstOrDefault();
        }

        public void Add(string key, IVariable<string> value)
        {
            base.Add(new StringVariable(key), value);
        }

        public bool Remove(string key)
        {
            var realKey = GetKeyByString(key);
            if (realKey == null)
                return false; //We avoid  the exception as framework code is inconsistent with remove 
            else
                return Remove(realKey);
        }

        public bool ContainsKey(string key)
        {
            return GetKeyByString(key) != null;
        }
    }
}
