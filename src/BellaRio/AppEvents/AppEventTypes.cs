/*
 * Declares two serializable enums: one names who performs an app event and one names which action
 * it is.
 */
using System;
using System.Xml.XPath;

using Util;




namespace BellaRio.AppEvents
{
    //========================================================================
    // Action types
    //========================================================================

    #region Action types
    [Serializable]
    public enum ActorType
    {
        App,
        Plugin,
        User
    }

    [Serializable]
    public enum ActionType
    {
        /// <summary>
        /// None is declared first, so it has value 0 and is what an unassigned ActionType field
        /// holds.
        /// </summary>
        None,

        Click,
        SelectPlugin,
        Scan,
        Clean,
        LicenseActivation,

        Start
    }
    #endregion Action types
}
