/*
 * Holds the configured connection strings by name, and the one that database code connects with.
 */
using System.Collections.Generic;

namespace ERP.Domain.DatabaseContextManager
{
    public class ConnectionStringsManager
    {
        public Dictionary<string, string> ConnectionStrings { get; } = new();
        public string SelectedConnectionString { get; set; }
    }
}
