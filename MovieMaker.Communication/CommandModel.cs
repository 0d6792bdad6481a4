using MovieMaker.Models;
using MovieMaker.Models.Interfaces;
using MovieMaker.Models.JsonModels;
using System.Collections.Generic;
using System.Linq;

namespace MovieMaker.Communication
{
    /// <summary>
    /// One command to the engine: its flags and its actions, in order.
    /// </summary>
    public class CommandModel
    {
        public bool IsPlayControl { get; set; }

        public bool IsBatchUpdate { get; set; }

        public bool IsTimeControl { get; set; }

        /// <summary>
        /// Whether the command is written to the log.
        /// </summary>
        public bool RecodeCommand { get; set; } = true;

        public List<IAction> Actions { get; } = new List<IAction>();

        public void Add(MovieCommand command, object content)
        {
            Actions.Add(new JsonActionBase(command, content));
        }

        /// <summary>
        /// Appends the other's actions; without forcAdd, one whose command is already here is left out.
        /// </summary>
        public void Combine(CommandModel other, bool forcAdd = false)
        {
            Actions.AddRange(other.Actions.Where(action => forcAdd || Actions.All(own => own.Command != action.Command)).ToList());
        }
    }
}
