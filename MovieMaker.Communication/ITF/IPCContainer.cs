/*
 * Covers the whole link to the engines: building one- or many-action commands, sending them to a
 * port for a reply or a callback, and learning through added and removed handlers when a port's
 * commands are done.
 */
using MovieMaker.Models;
using MovieMaker.Models.Interfaces;
using System;
using System.Collections.Generic;

namespace MovieMaker.Communication.ITF
{
    /// <summary>
    /// The link to the engines, one per port.
    /// </summary>
    public interface IPCContainer
    {
        CommandModel BuildCommand(MovieCommand command, object content, bool isPlayControl = false);

        CommandModel BuildMultActionCommand(List<IAction> actions);

        string Send(EPort ePort, CommandModel command);

        void SendAsync(EPort ePort, CommandModel command, Action<string> callback);

        void RegisterCommandCompleted(Action<EPort> commandCompleted);

        void RemoveCommandCompleted(Action<EPort> commandCompleted);

        bool IsCommandComplete(EPort ePort);
    }
}
