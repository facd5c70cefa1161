/*
 * A named title holding its chapters in a list that the constructor creates empty, so a new title
 * never starts with a null list.
 */
namespace CalneVo.Interview.DVD
{
    using System.Collections.Generic;

    public class DVDTitle
    {
        public DVDTitle(string _name) 
        {
            name = _name;
            Chapters = new List<DVDChapter>();
        }

        public string name { get; set; }

        /// <summary>
        /// Public field rather than a property, so callers add chapters to it directly and can also
        /// replace it.
        /// </summary>
        public List<DVDChapter> Chapters;
    }
}
