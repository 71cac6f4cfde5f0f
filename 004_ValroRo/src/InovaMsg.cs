/*
 * Models a response split into info, success, error and warning lists of code/message entries.
 * GetMsg joins the success and warning messages, and GetErr joins the error messages. Both methods
 * replace a null list they read with an empty one, so after a call those lists are non-null.
 */
using System;
using System.Collections.Generic;

namespace ValroRo
{
    public class InovaMsg
    {
        public class Data
        {
            public int code { get; set; }
            public string message { get; set; }
        }

        public List<Data> info { get; set; }
        public List<Data> success { get; set; }
        public List<Data> error { get; set; }
        public List<Data> warning { get; set; }

        public string GetMsg()
        {
            var result = "";
            if (success != null)
            {
                // The counter i tracks position so a newline goes only between entries, never
                // after the last; messages "a" and "b" give "a\nb".
                var i = 1;
                foreach (var val in success)
                {
                    result += val.message;
                    if (i != success.Count)
                    {
                        result += "\n";
                    }

                    i++;
                }
            }
            else
            {
                // Reading has a side effect: a missing list becomes an empty list, so later
                // callers see no null here.
                success = new List<Data>();
            }

            if (warning != null)
            {
                var i = 1;
                foreach (var val in warning)
                {
                    result += val.message;
                    if (i != warning.Count)
                    {
                        result += "\n";
                    }

                    i++;
                }
            }
            else
            {
                warning = new List<Data>();
            }

            return result;
        }

        public string GetErr()
        {
            var result = "";
            // Same joining rule as GetMsg, applied only to errors; an empty or null list yields
            // "".
            if (error != null)
            {
                var i = 1;
                foreach (var val in error)
                {
                    result += val.message;
                    if (i != error.Count)
                    {
                        result += "\n";
                    }

                    i++;
                }
            }
            else
            {
                error = new List<Data>();
            }

            return result;
        }
    }
}
