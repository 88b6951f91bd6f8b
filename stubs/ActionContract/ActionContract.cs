// Stand-in for the plug-in contract of the document-capture application that loads this action
// (that application can't be had here). It holds only the members that OneNoteAction.dll
// implements or calls.
using System;
using System.ComponentModel;

namespace Mivolix.Action
{
    /// <summary> An action that the application runs on its scanned files. </summary>
    public interface IAction
    {
        event ProgressChangedEventHandler ProgressChanged;

        Guid Id { get; set; }

        string Name { get; set; }

        Guid TypeId { get; }

        void AddFile(IFileInfo fileInfo);

        bool Cancel();

        void DoAction();

        void Save(string fileName);

        void SetParameter(String name, Object value);
    }

    /// <summary> Creates the actions of the type ids it supports from their saved settings. </summary>
    public interface IActionFactory
    {
        Guid[] GetSupportedTypeId();

        bool IsSupportedType(Guid typeId);

        IAction Create(Guid typeId, string fileName);
    }

    /// <summary> A scanned file that the application hands to an action. </summary>
    public interface IFileInfo
    {
        string FileName { get; }
    }

    /// <summary> The failure of an action, reported to the application by its message. </summary>
    public class ActionException : Exception
    {
        public ActionException(string message)
            : base(message)
        {
        }
    }
}
