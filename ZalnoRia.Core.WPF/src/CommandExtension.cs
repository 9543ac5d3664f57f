using System;
using System.Windows.Input;
using System.Windows.Markup;

namespace ZalnoRia.Core.WPF
{
    /// <summary>
    /// Provides a base class for creating markup extensions that expose a WPF input command resource
    /// lazily-instanced as a singleton.
    /// </summary>
    /// <typeparam name="T">The type of WPF input command resource available to the markup extension.</typeparam>
    public abstract class CommandExtension<T> : MarkupExtension, ICommand
        where T : class, ICommand, new()
    {
        /// <summary>
        /// One instance per closed type T, shared by every use of the extension; it is created on
        /// the first ProvideValue and never replaced.
        /// </summary>
        private static T command;

        /// <summary>
        /// Handlers are forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own input events without this class raising anything.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                CommandManager.RequerySuggested += value;
            }

            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }

        /// <summary>
        /// Provides the object value to set on the property where the extension is applied.
        /// </summary>
        /// <param name="serviceProvider">Object that can provide services for the markup extension.</param>
        /// <returns>The object value to set on the property where the extension is applied.</returns>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // XAML gets the shared T, not this extension instance.
            return command ?? (command = new T());
        }

        public abstract void Execute(object parameter);
        public abstract bool CanExecute(object parameter);
    }
}
