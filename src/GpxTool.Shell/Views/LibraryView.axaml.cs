using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using GpxTool.Shell.Behaviours;
using GpxTool.Shell.ViewModels;
using System.Linq;

namespace GpxTool.Shell.Views
{
	/// <summary>
	/// UC for <see cref = "LibraryView.axaml"/>
	/// </summary>
	public partial class LibraryView : UserControl
	{
		/// <summary>
		/// Constructor
		/// </summary>
		public LibraryView()
		{
			this.InitializeComponent();

			// The menu items take the view's data context.
			this.DataContextChanged += (_, _) => this.MenuChooseLibrary.DataContext = this.MenuSetUpHistory.DataContext = this.DataContext;

			// Clicking anywhere that is no row clears the selection. Both handlers ride the bubble route.
			this.LibraryPanel.AddHandler(InputElement.PointerPressedEvent, this.BackgroundPressed, RoutingStrategies.Bubble, handledEventsToo: false);

			// Alt+click at the chevron folds or unfolds the row and all its descendants too.
			this.LibraryPanel.AddHandler(InputElement.PointerPressedEvent, this.ChevronPressed, RoutingStrategies.Bubble, handledEventsToo: false);
		}

		/// <summary>
		/// Alt+click at a row's chevron: the row and its whole subtree unfold or fold together
		/// </summary>
		private void ChevronPressed(object sender, PointerPressedEventArgs e)
		{
			if(!e.KeyModifiers.HasFlag(KeyModifiers.Alt)) return;
			if(!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

			if(e.Source is not Visual visual) return;
			// Only left-button Alt presses on the chevron part, or inside it, are taken; all other
			// presses fall through.
			if(!visual.GetSelfAndVisualAncestors().OfType<Control>().Any(c => c.Name == "PART_ExpandCollapseChevron")) return;

			// The nearest TreeViewItem above the chevron is the row that owns it.
			if(visual.GetSelfAndVisualAncestors().OfType<TreeViewItem>().FirstOrDefault() is not { } row) return;
			if(row.IsExpanded) Fold(row); else this.Library.ExpandSubTree(row);
			// Handlers registered with handledEventsToo false that come later on the route skip
			// this press.
			e.Handled = true;
		}

		/// <summary>
		/// Folds a row and every loaded descendant
		/// </summary>
		private static void Fold(TreeViewItem row)
		{
			// Current values: a local one would outrank the row's binding, and Locate could never unfold it again.
			foreach(var child in row.GetVisualDescendants().OfType<TreeViewItem>()) child.SetCurrentValue(TreeViewItem.IsExpandedProperty, false);
			// Fold only reaches descendants realized in the visual tree; rows not yet rendered
			// keep their state.
			row.SetCurrentValue(TreeViewItem.IsExpandedProperty, false);
		}

		/// <summary>
		/// Folds all rows to their roots
		/// </summary>
		public void CollapseAll()
		{
			// Only realized containers are folded, and Fold then covers each one's rendered
			// subtree.
			foreach(var child in this.Library.GetRealizedContainers().OfType<TreeViewItem>()) Fold(child);
		}

		/// <summary>
		/// Presses on the panel background clear the selection; presses on a header, a row
		/// or the search box leave it alone.
		/// </summary>
		private void BackgroundPressed(object sender, PointerPressedEventArgs e)
		{
			if(!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

			var from = e.Source as Visual;
			if(Within<Border>(from, b => b.Classes.Contains("header"))) return;
			if(Within<TreeViewItem>(from, _ => true)) return;
			if(Within<TextBox>(from, b => b == this.LibrarySearchBox)) return;

			// If SelectedItems is null, the selection is left as it is.
			this.Library.SelectedItems?.Clear();
		}

		/// <summary>
		/// Clears both trees when the selection moves away from the library
		/// </summary>
		public void Follow(SelectionViewModel selection)
		{
			selection.Clearing += (keep, _) =>
			{
				// A clear that keeps the library home leaves both trees alone; any other home
				// clears both.
				if(keep == SelectionHome.Library) return;
				this.Library.SelectedItems?.Clear();
				this.DeviceTree.SelectedItems?.Clear();
			};
		}

		/// <summary>
		/// Wires the config menu and the incremental search box
		/// </summary>
		public void Attach(LibraryViewModel library)
		{
			this.MenuChooseLibrary.Click += (_, _) => library.ChooseFolder();
			this.MenuSetUpHistory.Click += (_, _) => library.SetUpHistory();

			// The search is scoped to the selected rows.
			this.LibrarySearchBox.TextChanged += (_, _) =>
			{
				// The selection is snapshotted before searching, and nodes with a null Path drop
				// out of the scope.
				var selected = this.Library.SelectedItems.OfType<LibraryNode>().ToList();
				library.Search.Search(this.LibrarySearchBox.Text, selected.Select(n => n.Path).OfType<string>());

				// Once the query is empty again, the first selected row is brought back into view.
				if(library.Search.Query.Length > 0 || selected.Count == 0) return;
				// Rows must be laid out again before Row can find the first selected node's row.
				this.UpdateLayout();
				if(this.Row(selected[0]) is { } hit) hit.BringIntoView();
			};
			this.LibrarySearchClear.Click += (_, _) => this.LibrarySearchBox.Text = "";
			this.LibrarySearchBox.KeyDown += (_, e) => { if(e.Key != Key.Escape) return; this.LibrarySearchBox.Text = ""; e.Handled = true; };
		}

		/// <summary>
		/// Puts the selected file into edit mode and renames it on commit
		/// </summary>
		public void RenamePicked(LibraryFiles files)
		{
			// Acts only when exactly one node is selected; zero or several do nothing.
			if(this.Library.SelectedItems?.OfType<LibraryNode>().ToList() is not [var node]) return;
			this.Edit(node, files);
		}

		/// <summary>
		/// Selects the node wearing this path and scrolls it into view
		/// </summary>
		public void Reveal(string path)
		{
			// Every node that Paths.Under places path beneath is expanded, and layout runs, so the
			// target's row exists before it is looked up.
			foreach(var parent in Flat((this.DataContext as ShellViewModel)?.Tree).Where(n => n.Path is {} under && Paths.Under(path, under))) parent.IsExpanded = true;
			this.UpdateLayout();

			if(this.Node(path) is not { } node) return;
			// Clearing first leaves the node as the only selected row.
			this.Library.SelectedItems?.Clear();
			this.Library.SelectedItem = node;
			if(this.Row(node) is { } hit) hit.BringIntoView();
		}

		/// <summary>
		/// Opens edit mode on a freshly made folder without moving the selection off it
		/// </summary>
		public void EditNewFolder(LibraryFiles files, string? path)
		{
			if(path == null) return;
			foreach(var parent in Flat((this.DataContext as ShellViewModel)?.Tree).Where(n => n.Path is {} under && Paths.Under(path, under))) parent.IsExpanded = true;
			this.UpdateLayout();
			if(this.Node(path) is { } node) this.Edit(node, files);
		}

		/// <summary>
		/// Puts a row into inline edit and hands the typed name to the file ops
		/// </summary>
		private void Edit(LibraryNode node, LibraryFiles files)
		{
			// If the node has no rendered row, no edit starts.
			if(this.Row(node) is { } row) RowRename.Start(row, node.Name, typed => files.Rename(node, typed), this.Library);
		}

		/// <summary>
		/// The node wearing this path
		/// </summary>
		private LibraryNode? Node(string path)
		{
			return Flat((this.DataContext as ShellViewModel)?.Tree).FirstOrDefault(n => n.Path is {} under && Paths.Same(under, path));
		}

		/// <summary>
		/// Every node in a tree, depth first
		/// </summary>
		private static IEnumerable<LibraryNode> Flat(IEnumerable<LibraryNode>? nodes)
		{
			// Parents come before their children. Example: A with children B (child D) and C gives
			// A, B, D, C. A null tree yields nothing.
			return nodes?.SelectMany(n => new[] { n }.Concat(Flat(n.Children))) ?? [];
		}

		/// <summary>
		/// The rendered row carrying this node
		/// </summary>
		private TreeViewItem? Row(LibraryNode node)
		{
			// Only rendered rows are searched, so this is null for a node whose row is not
			// realized.
			return this.Library.GetVisualDescendants().OfType<TreeViewItem>().FirstOrDefault(i => i.DataContext == node);
		}

		/// <summary>
		/// The system folder picker for the library root
		/// </summary>
		public async Task<string?> PickFolder()
		{
			var top = TopLevel.GetTopLevel(this);
			if(top == null) return null;

			var chosen = await top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
			{
				Title = (this.DataContext as ShellViewModel)?.Strings["Library.Choose"],
				AllowMultiple = false,
			});
			// A cancelled picker, or any count other than one, gives null; so does a folder with
			// no local path.
			return chosen.Count == 1 ? chosen[0].TryGetLocalPath() : null;
		}

		/// <summary>
		/// Whether the visual or one of its ancestors is a <typeparamref name="T"/> that passes the test
		/// </summary>
		internal static bool Within<T>(Visual? from, Func<T, bool> ok) where T : Visual
		{
			// The visual itself is tested too; a null visual gives false.
			return from != null && from.GetSelfAndVisualAncestors().OfType<T>().Any(ok);
		}
	}
}
