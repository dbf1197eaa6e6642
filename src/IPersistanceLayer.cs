/*
 * Declares a typed key-value store: getters take a key plus a default value, and writes go through
 * the editor from Edit, whose Put and RemoveKey methods return an editor for chaining before
 * Commit.
 */
using System;
using System.Collections.Generic;

namespace GaldaLin.TouchApp.Viewer
{
    public interface IPersistanceLayer
    {
        int GetInt(string key, int defVal);

        long GetLong(string key, long defVal);

        string GetString(string key, string defVal);

        bool GetBool(string key, bool defVal);

        DateTime GetDateTime(string key, DateTime defVal);

        bool HasKey(string key);

        IPersistanceLayerEditor Edit();
    }

    public interface IPersistanceLayerEditor
    {
        IPersistanceLayerEditor PutInt(string key, int val);

        IPersistanceLayerEditor PutLong(string key, long val);

        IPersistanceLayerEditor PutString(string key, string val);

        /// <summary>
        /// This is the only setter that takes a collection, and the reader interface has no
        /// matching getter for it.
        /// </summary>
        IPersistanceLayerEditor PutStringSet(string key, ICollection<string> values);

        IPersistanceLayerEditor PutBool(string key, bool val);

        IPersistanceLayerEditor PutDateTime(string key, DateTime val);

        IPersistanceLayerEditor RemoveKey(string key);

        void Commit();
    }
}
