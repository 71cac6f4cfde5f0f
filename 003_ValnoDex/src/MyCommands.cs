/*
 * Exposes one routed UI command, created once in a static field, so each read of the property
 * returns that same instance.
 */
using System.Windows.Input;

namespace ValnoDex
{
    public static class MyCommands
    {
        private static readonly RoutedUICommand doSomethingCommand = new RoutedUICommand( "description", "DoSomethingCommand", typeof( MyCommands ) );

        public static RoutedUICommand DoSomethingCommand
        {
            get
            {
                return doSomethingCommand;
            }
        }
    }
}
