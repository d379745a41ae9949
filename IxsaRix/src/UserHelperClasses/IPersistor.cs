/*
 * Public contract exposing a persister's integer type code and its string-keyed property
 * dictionary.
 */
using System.Collections.Generic;
using IxsaRix.LoggerEngine;
using IxsaRix.LogPersisters;

namespace IxsaRix.UserHelperClasses
{
    public interface IPersistor
    {
        int Type { get; }

        Dictionary<string, object> Properties { get; }

    }
}
