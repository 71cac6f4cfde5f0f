// Stands in for Microsoft.Xaml.Behaviors.Wpf (Interaction, Behavior<T>, TriggerBase<T>,
// TriggerAction, InvokeCommandAction): behaviors and triggers attached to WPF elements in code.
using System;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using sw = System.Windows;

namespace Microsoft.Xaml.Behaviors
{
	public interface IAttachedObject
	{
		void Attach(sw.DependencyObject dependencyObject);

		void Detach();
	}

	public abstract class Behavior : IAttachedObject
	{
		public sw.DependencyObject AssociatedObject { get; private set; }

		public void Attach(sw.DependencyObject dependencyObject)
		{
			AssociatedObject = dependencyObject;
			OnAttached();
		}

		public void Detach()
		{
			OnDetaching();
			AssociatedObject = null;
		}

		protected virtual void OnAttached()
		{
		}

		protected virtual void OnDetaching()
		{
		}
	}

	public abstract class Behavior<T> : Behavior where T : sw.DependencyObject
	{
		protected new T AssociatedObject => (T)base.AssociatedObject;
	}

	public abstract class TriggerAction : IAttachedObject
	{
		public sw.DependencyObject AssociatedObject { get; private set; }

		public void Attach(sw.DependencyObject dependencyObject) => AssociatedObject = dependencyObject;

		public void Detach() => AssociatedObject = null;

		/// <summary>
		/// This stub's TriggerAction has no IsEnabled property, so CallInvoke always runs Invoke,
		/// while the library skips Invoke for an action that is disabled.
		/// </summary>
		public void CallInvoke(object parameter) => Invoke(parameter);

		protected abstract void Invoke(object parameter);
	}

	public class InvokeCommandAction : TriggerAction
	{
		public ICommand Command { get; set; }

		public object CommandParameter { get; set; }

		protected override void Invoke(object parameter)
		{
			// With no CommandParameter, the stub hands the trigger's parameter to the command,
			// while the library passes that parameter only when PassEventArgsToCommand is set.
			var argument = CommandParameter ?? parameter;
			if (Command != null && Command.CanExecute(argument))
				Command.Execute(argument);
		}
	}

	/// <summary>
	/// Attaches each item to the owner's element when it is added, and detaches it when removed.
	/// </summary>
	public class AttachableCollection<T> : Collection<T> where T : class, IAttachedObject
	{
		sw.DependencyObject owner;

		internal void SetOwner(sw.DependencyObject value)
		{
			owner = value;
			foreach (var item in this)
				item.Attach(owner);
		}

		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			if (owner != null)
				item.Attach(owner);
		}

		protected override void RemoveItem(int index)
		{
			this[index].Detach();
			base.RemoveItem(index);
		}
	}

	public class BehaviorCollection : AttachableCollection<Behavior>
	{
	}

	public class TriggerActionCollection : AttachableCollection<TriggerAction>
	{
	}

	public class TriggerCollection : AttachableCollection<TriggerBase>
	{
	}

	public abstract class TriggerBase : IAttachedObject
	{
		public sw.DependencyObject AssociatedObject { get; private set; }

		public TriggerActionCollection Actions { get; } = new TriggerActionCollection();

		public void Attach(sw.DependencyObject dependencyObject)
		{
			AssociatedObject = dependencyObject;
			Actions.SetOwner(dependencyObject);
			OnAttached();
		}

		/// <summary>
		/// The stub leaves the Actions attached here, while the library's TriggerBase also detaches
		/// its actions when it is detached.
		/// </summary>
		public void Detach()
		{
			OnDetaching();
			AssociatedObject = null;
		}

		protected virtual void OnAttached()
		{
		}

		protected virtual void OnDetaching()
		{
		}

		protected void InvokeActions(object parameter)
		{
			foreach (var action in Actions)
				action.CallInvoke(parameter);
		}
	}

	public abstract class TriggerBase<T> : TriggerBase where T : sw.DependencyObject
	{
		protected new T AssociatedObject => (T)base.AssociatedObject;
	}

	public static class Interaction
	{
		static readonly ConditionalWeakTable<sw.DependencyObject, BehaviorCollection> behaviors = new ConditionalWeakTable<sw.DependencyObject, BehaviorCollection>();
		static readonly ConditionalWeakTable<sw.DependencyObject, TriggerCollection> triggers = new ConditionalWeakTable<sw.DependencyObject, TriggerCollection>();

		public static BehaviorCollection GetBehaviors(sw.DependencyObject obj) =>
			behaviors.GetValue(obj, o =>
			{
				var collection = new BehaviorCollection();
				collection.SetOwner(o);
				return collection;
			});

		public static TriggerCollection GetTriggers(sw.DependencyObject obj) =>
			triggers.GetValue(obj, o =>
			{
				var collection = new TriggerCollection();
				collection.SetOwner(o);
				return collection;
			});
	}
}
