/*
 * Declares the two plug-in contracts, event filters and alert methods, and the enums that name log
 * message kinds, filter kinds and alert kinds. Both contracts share DoUseThisObject, which takes a
 * string and returns a bool.
 */
using System;

using System.ServiceProcess;
using System.Diagnostics;

namespace EventLogMonitor
{
    internal interface IEventFilterImpl
    {
        bool DoUseThisObject(string str);
        /// <summary>
        /// Takes the written entry's event arguments and returns a Boolean for that entry.
        /// </summary>
        Boolean Where(EntryWrittenEventArgs e);
    }

    public interface IAlertMethodImpl
    {
        bool DoUseThisObject(string str);
        void Message(EntryWrittenEventArgs e);
    }


    /// <summary>
    /// Members have no explicit values, so they count up from zero in declared order, and inserting
    /// or reordering one shifts every later value.
    /// </summary>
    public enum EventLogIdEnum
    {
        RegistryReadError,
        ReadException,
        NoArgsList,
        StartMessage,
        DetectEventLog,
        DetectEventLogThrough,
        PluginLoad,
        PluginLoadFromDLL,
        PluginLoadErrorRegidstry,
        PluginError,
        NotFoundEventLog,
        CertificationError
    }
    
    /// <summary>
    /// 閾値フィルタの種類。
    /// </summary>
    public enum EventFilterEnum
    {
        SimpleFilter
    }
    /// <summary>
    /// アラート手段の種類
    /// </summary>
    public enum AlertMethodEnum
    {
        SMTP,
        IPMsg
    }

}
