/*
 * Wraps a required Link and exposes its Id, Title, Subtitle and Url as read-only properties that
 * read through to it on each access.
 */
using System;
using AudioConnect.Links;

namespace AudioConnect.Views.Links
{
    public class LinkVM
    {
        private readonly Link _link;

        public LinkVM(Link link)
        {
            _link = link ?? throw new ArgumentNullException(nameof(link));
        }

        public string Id => _link.Id;
        public string Title => _link.Title;
        public string Subtitle => _link.Subtitle;
        public string Url => _link.Url;
    }
}
