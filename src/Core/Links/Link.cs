/*
 * Plain data for link entries and a list of them, the type that the links view loads as remote
 * JSON.
 */
using System.Collections.Generic;

namespace AudioConnect.Links
{
    public class Link
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Subtitle { get; set; }
        public string Url { get; set; }
    }

    public class LinkCollection : List<Link>
    {
    }
}
