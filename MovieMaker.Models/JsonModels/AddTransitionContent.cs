/*
 * Content describing a transition between two tracks, A and B.
 */
using MovieMaker.Models.Model.EnumType;

namespace MovieMaker.Models.JsonModels
{
    public class AddTransitionContent
    {
        public string ID { get; set; }

        public string Title { get; set; }

        public string In { get; set; }

        public string Out { get; set; }

        public int Index_A { get; set; }

        public int Index_B { get; set; }

        public string TrackID_A { get; set; }

        public string TrackID_B { get; set; }

        /// <summary>
        /// Holds a TransitionCategory despite its name.
        /// </summary>
        public TransitionCategory TrackType { get; set; }

        /// <summary>
        /// Any object, serialised as it stands; null goes out as JSON null.
        /// </summary>
        public object Property { get; set; }
    }
}
