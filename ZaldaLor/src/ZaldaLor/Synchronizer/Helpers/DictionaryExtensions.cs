/*
 * Dictionary helpers. GetOrInsertNew returns the value for a key, first creating and storing a
 * default-constructed one when the key is absent. Merge combines two dictionaries into a new one.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace ZaldaLor.Synchronizer.Helpers {
    public static class DictionaryExtensions
    {
        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "Nested generic is needed to carry value type")]
        public static U GetOrInsertNew<T, U>(this Dictionary<T, U> dictionary, T key) where U : new()
		{
            if (dictionary.ContainsKey(key))
            {
                return dictionary[key];
            }
            else
            {
                // The new value is stored before it is returned, so for reference types, later
                // changes made through the returned object are visible through the dictionary.
                U value = new U();
                dictionary[key] = value;
                return value;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1006:DoNotNestGenericTypesInMemberSignatures", Justification = "Nested generic is needed to carry value type")]
        public static Dictionary<T, U> Merge<T, U>(this Dictionary<T, U> dictionary, Dictionary<T, U> otherDictionary)
        {
            // Copies the first dictionary using the default key comparer, then adds only the keys
            // it lacks, so on duplicates the first dictionary wins. For example, {a:1} merged with
            // {a:2, b:3} gives {a:1, b:3}; neither input is modified.
            var newDictionary = new Dictionary<T, U>(dictionary);

            foreach (var key in otherDictionary.Keys.Where(key => !newDictionary.ContainsKey(key)))
            {
                newDictionary[key] = otherDictionary[key];
            }

            return newDictionary;
        }
	}
}
