/*
 * Plain data holder filled by both feed parsers; Images gathers the links each parser finds.
 */
using System;
using System.Collections.Generic;

namespace PhotoLib
{
    public class Podcast
    {
        public String Name { get; set; }
        public String Description { get; set; }
        public String ImageURL { get; set; }
        public String Copyright { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<Uri> Images { get; set; }
    }
}
