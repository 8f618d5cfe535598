using System.Collections.Generic;

namespace norveRio
{
    public static class wHasher
    {
        /// <summary>
        /// The update manifest: {"files":[{"n":"path/under/the/program/folder","h":"SHA-1 hex","s":size}]}.
        /// </summary>
        public class Result
        {
            public List<File>? files;

            public class File
            {
                public string? n;
                public string? h;
                public long s;
            }
        }
    }
}
