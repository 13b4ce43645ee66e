using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;

namespace Wpf.Ui.Controls;

/// <summary>
/// Helpers for checking and moving items in untyped collections.
/// </summary>
internal static class TabViewCollection
{
    /// <summary>
    /// Indicates whether <paramref name="item"/> is an instance of the element type of every generic
    /// <see cref="IList{T}"/> that <paramref name="collection"/> implements.
    /// </summary>
    internal static bool CanAdd(IList collection, object item)
    {
        foreach (var type in collection.GetType().GetInterfaces())
        {
            // Checked against every closed IList<T> that the runtime type implements, so an item
            // that fits one of them but not another is rejected.
            if (type.IsGenericType
                && type.GetGenericTypeDefinition() == typeof(IList<>)
                && !type.GetGenericArguments()[0].IsInstanceOfType(item))
            {
                return false;
            }
        }

        // A non-generic list has no element type to check and always accepts the item.
        return true;
    }

    /// <summary>
    /// Moves an element using <c>Move</c> when the collection is an <see cref="ObservableCollection{T}"/>, else <c>RemoveAt</c>/<c>Insert</c>.
    /// The fallback restores the collection when the insert fails.
    /// </summary>
    internal static void Move(IList collection, int oldIndex, int newIndex)
    {
        Type? type = collection.GetType();

        // The type hierarchy is walked so that subclasses of ObservableCollection<T> also get the
        // single Move, which raises one Move notification instead of a remove and an add.
        while (type != null)
        {
            if (type.IsGenericType
                && type.GetGenericTypeDefinition() == typeof(ObservableCollection<>))
            {
                try
                {
                    type.GetMethod(nameof(ObservableCollection<object>.Move))!
                        .Invoke(collection, [oldIndex, newIndex]);
                }
                catch (TargetInvocationException exception) when (exception.InnerException is { } inner)
                {
                    // The inner exception is rethrown with its original stack, so callers see the
                    // collection's own exception and not the reflection wrapper.
                    ExceptionDispatchInfo.Capture(inner).Throw();
                }

                return;
            }

            type = type.BaseType;
        }

        object? item = collection[oldIndex];
        collection.RemoveAt(oldIndex);

        try
        {
            collection.Insert(newIndex, item);
        }
        catch
        {
            collection.Insert(oldIndex, item);
            throw;
        }
    }
}

/// <summary>
/// Provides data for the <see cref="TabView.TabItemAdding"/> pre-event, raised before a <see cref="TabView"/> adds a new <see cref="TabViewItem"/>.
/// </summary>
public class TabViewItemAddingEventArgs : EventArgs
{
    /// <summary>
    /// Gets or sets the <see cref="TabViewItem"/> that is being added to the <see cref="TabView"/>.
    /// </summary>
    public TabViewItem? TabItem { get; set; }

    /// <summary>
    /// Gets or sets the data item being added to the <see cref="TabView"/>.
    /// </summary>
    public object? Item { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the action (the adding of a <see cref="TabViewItem"/>) should be canceled.
    /// </summary>
    public bool Cancel { get; set; }
}

/// <summary>
/// Provides data for the <see cref="TabView.TabItemClosing"/> pre-event, raised before a <see cref="TabView"/> closes a <see cref="TabViewItem"/>.
/// </summary>
public class TabViewItemClosingEventArgs : EventArgs
{
    /// <summary>
    /// Gets the <see cref="TabViewItem"/> that is closing.
    /// </summary>
    public TabViewItem TabItem { get; }

    /// <summary>
    /// Gets the data item corresponding to <see cref="TabItem"/>.
    /// </summary>
    public object Item { get; internal set; }

    /// <summary>
    /// Gets or sets a value indicating whether the action (the closing of a <see cref="TabViewItem"/>) should be canceled.
    /// </summary>
    public bool Cancel { get; set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="TabViewItemClosingEventArgs"/> class.
    /// </summary>
    public TabViewItemClosingEventArgs(TabViewItem tabItem)
    {
        TabItem = tabItem;
        // Item starts out as the container itself; the setter is internal, so only this assembly
        // can replace it with the data item.
        Item = tabItem;
    }
}
