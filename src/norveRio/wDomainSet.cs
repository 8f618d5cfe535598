using System.Collections.Generic;

namespace norveRio
{
    /// <summary>
    /// The domains that serve the same host, tried in order. With rememberLast, the domain that
    /// last answered is tried first from then on.
    /// </summary>
    public class wDomainSet
    {
        public readonly string[] domains;
        private readonly bool rememberLast;
        private string? lastAnswered;

        public wDomainSet(bool rememberLast, params string[] domains)
        {
            this.rememberLast = rememberLast;
            this.domains = domains;
        }

        internal List<string> getOrder()
        {
            var order = new List<string>(domains);
            string? first = lastAnswered;

            if (first != null && order.Remove(first))
            {
                order.Insert(0, first);
            }

            return order;
        }

        internal void setAnswered(string domain)
        {
            if (rememberLast)
            {
                lastAnswered = domain;
            }
        }
    }
}
