using System;

namespace Prinetix.GelGirl.ViewModels
{
    /// <summary>
    /// Top level attributes of each class that wants to participate as a TouchlessEngine AddIn
    /// </summary>
    public interface ITouchlessAddIn
    {
        string Name { get; }
        string Description { get; }

        /// <summary>
        /// This flag only reports whether configuration exists; no configuration member is declared
        /// here.
        /// </summary>
        Boolean HasConfiguration { get; }

    }
}
