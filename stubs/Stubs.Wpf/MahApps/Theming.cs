// Stands in for ControlzEx (ControlzEx.Theming: ThemeManager, Theme, LibraryTheme,
// LibraryThemeProvider) and MahApps.Metro (MahApps.Metro.Theming.MahAppsLibraryThemeProvider):
// named themes as resource dictionaries merged into an application's resources.
using System;
using System.Collections.Generic;
using sw = System.Windows;

namespace ControlzEx.Theming
{
	public abstract class LibraryThemeProvider
	{
	}

	public class LibraryTheme
	{
		public LibraryTheme(sw.ResourceDictionary resourceDictionary, LibraryThemeProvider libraryThemeProvider)
		{
			Resources = resourceDictionary;
			LibraryThemeProvider = libraryThemeProvider;
		}

		public LibraryTheme(Uri resourceAddress, LibraryThemeProvider libraryThemeProvider)
			: this(new sw.ResourceDictionary { Source = resourceAddress }, libraryThemeProvider)
		{
		}

		public sw.ResourceDictionary Resources { get; }

		public LibraryThemeProvider LibraryThemeProvider { get; }
	}

	public class Theme
	{
		public Theme(LibraryTheme libraryTheme)
		{
			LibraryTheme = libraryTheme;
		}

		public LibraryTheme LibraryTheme { get; }

		public sw.ResourceDictionary Resources => LibraryTheme.Resources;
	}

	public class ThemeManager
	{
		static readonly ThemeManager current = new ThemeManager();
		readonly Dictionary<string, Theme> themes = new Dictionary<string, Theme>();
		readonly Dictionary<sw.Application, Theme> applied = new Dictionary<sw.Application, Theme>();

		public static ThemeManager Current => current;

		/// <summary>
		/// The theme of the given name; a name not known yet gets an empty theme of its own.
		/// </summary>
		public Theme GetTheme(string name)
		{
			if (!themes.TryGetValue(name, out var theme))
			{
				theme = new Theme(new LibraryTheme(new sw.ResourceDictionary(), null));
				themes[name] = theme;
			}
			return theme;
		}

		public Theme AddLibraryTheme(LibraryTheme libraryTheme) => new Theme(libraryTheme);

		/// <summary>
		/// Replaces the theme that the application had with the given one.
		/// </summary>
		public Theme ChangeTheme(sw.Application app, Theme newTheme)
		{
			if (applied.TryGetValue(app, out var old))
				app.Resources.MergedDictionaries.Remove(old.Resources);
			app.Resources.MergedDictionaries.Add(newTheme.Resources);
			applied[app] = newTheme;
			return newTheme;
		}
	}
}

namespace MahApps.Metro.Theming
{
	public class MahAppsLibraryThemeProvider : ControlzEx.Theming.LibraryThemeProvider
	{
		public static readonly MahAppsLibraryThemeProvider DefaultInstance = new MahAppsLibraryThemeProvider();
	}
}
