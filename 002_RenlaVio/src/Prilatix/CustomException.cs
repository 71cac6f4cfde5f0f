using System;

namespace Prilatix
{
    /// <summary>
    /// An error whose CustomMessage is meant for the user.
    /// </summary>
    public class CustomException : Exception
    {
        public string CustomMessage { get; set; }

        public override string Message
        {
            get { return CustomMessage ?? base.Message; }
        }
    }
}
