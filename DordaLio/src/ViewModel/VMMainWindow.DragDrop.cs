using DordaLio.Model;
using CMDragDrop.Wpf;
using Prism.Commands;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace DordaLio.ViewModel
{
  /// <summary>
  /// ViewModel for the main window.
  /// </summary>
  public partial class VMMainWindow : DefaultDropHandler, INotifyPropertyChanged
  {
    public static readonly string HelpDirectory = "CrystalDiffract Help";

    /// <summary>
    /// Show or hide the observed background overlay button
    /// </summary>
    private void ShowObservedOverlayButtons()
    {
      // In film mode the overlay visibility is left as it was.
      if (!GraphModel.FilmMode)
      {
        bool obsBackgroundMode = false;
        bool obsSmoothMode = false;

        // Only observed patterns among the selection are checked, and the loop ends as soon as
        // both flags are set.
        foreach (CDObservedPattern p in SelectedPatterns.Where(p => p is CDObservedPattern))
        {
          // The overlay shows when any selected observed pattern has a background that is not
          // being stripped.
          if (p.InternalObservedSerie.HasBackground && !p.InternalObservedSerie.StripBackground)
          {
            obsBackgroundMode = true;
          }
          if (p.InternalObservedSerie.SmoothData && p.InternalObservedSerie.PreviewSmoothing)
          {
            obsSmoothMode = true;
          }
          if (obsBackgroundMode && obsSmoothMode)
          {
            break;
          }
        }
        CDWindowState.BackgroundOverlay.Visible = obsBackgroundMode; 
        CDWindowState.SmoothingOverlay.Visible = obsSmoothMode;
      }
    }

    #region Insert Data
    #region Drag and Drop OVERRIDES
    /// <summary>
    /// Cancels the drop if droptarget is not droppable or drag object cannot be dropped any objects withing the current insertindex
    /// </summary>
    /// <param name="dropInfo"></param>
    public override void DragOver(IDropInfo dropInfo)
    {
      // File drops are checked first and skip CanAcceptData, so any file or folder list is
      // accepted with an insert adorner whatever the target item is.
      if (dropInfo.Data is IDataObject data && data.GetDataPresent(DataFormats.FileDrop))
      {
        dropInfo.Effects = DragDropEffects.Move;
        dropInfo.DropTargetAdorner = DropTargetAdorners.Insert;
      }
      else if (CanAcceptData(dropInfo) && dropInfo.Data is CDPattern dataPattern && dropInfo.TargetItem is CDMixturePattern)
      {
        // Highlight the target mixture
        dropInfo.DropTargetAdorner = DropTargetAdorners.Highlight;
        dropInfo.Effects = DragDropEffects.Move;
      }
      else
      {
        // Drags that are neither files nor a pattern going onto a mixture fall back to the base
        // handler.
        base.DragOver(dropInfo);
      }
    }
    public override void Drop(IDropInfo dropInfo)
    {
      if (dropInfo.Data is IDataObject data && data.GetDataPresent(DataFormats.FileDrop))
      {
        var fileArray = (string[])data.GetData(DataFormats.FileDrop);
        if (fileArray != null)
        {
          foreach (string file_item in fileArray)
          {
            // This depends only on the drop target, so every dropped path gets the same value.
            bool addToRoot = dropInfo.TargetCollection == null;

            if (Directory.Exists(file_item)) //it is a directory: load all the files within it
            {
              // GetFiles is not recursive, so only files directly inside the folder are loaded and
              // subfolders are skipped.
              string[] allFiles = Directory.GetFiles(file_item);       //Load all the files within the directory
              foreach (string file in allFiles)
              {
                Stream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                LoadFile(fileStream, file, addToRoot);
              }
            }
            else  //it is a file!
            {
              Stream fileStream = new FileStream(file_item, FileMode.Open, FileAccess.Read);
              LoadFile(fileStream, file_item, addToRoot);
            }
          }
        }
      }
      else //Move existing pattern
      {
        CDPattern target = dropInfo.TargetItem as CDPattern;
        CDPattern sourcePattern = dropInfo.Data as CDPattern;

        if (sourcePattern != null && target is CDMixturePattern) //this is for mixture patterns
        {
          // A null DragInfo means the drag began outside this handler, so the dragged items are
          // cloned instead of moved.
          if (dropInfo.DragInfo == null)
          {
            foreach (var item in ExtractData(dropInfo.Data))
            {
              if (item is CDObservedPattern || item is CDCrystalPattern)
              {
                var child = item as CDPattern;
                (target as CDMixturePattern).Children.Add(this.ClonePattern(child, false));
              }
            }
          }
          else
          {
            ((IList)dropInfo.DragInfo.SourceCollection).Remove(sourcePattern);
            // The pattern has already been removed from its source collection, so after this it is
            // held only by the mixture.
            var mixture = target as CDMixturePattern;
            mixture.Children.Add(sourcePattern);
          }

        }
        else if (dropInfo.DragInfo == null) //Dragging from another window
        {
          Logger.DebugFormat("Dragging from another window");

          // Patterns from another window are cloned, so the originals stay with that window.
          foreach (var item in ExtractData(dropInfo.Data))
          {
            if (item is CDObservedPattern || item is CDCrystalPattern) //new crystal or observed data into pattern list view
            {
              CDPattern DraggedObj = item as CDPattern;
              CDPattern Clone = ClonePattern(DraggedObj, false);
              InsertPattern(Clone, -1);
            }
            else if (item is CDMixturePattern)
            {
              CDMixturePattern DraggedMixture = item as CDMixturePattern;
              CDPattern Clone = ClonePattern(DraggedMixture, false);
              InsertPattern(Clone, -1);

              // The mixture clone is inserted first and then filled with a clone of each child, in
              // the original order.
              if (Clone is CDMixturePattern MixtureClone)
              {
                foreach (CDPattern subPattern in DraggedMixture.Children)
                {
                  MixtureClone.Children.Add(ClonePattern(subPattern, false));
                }
              }
            }
          }
        }
        else
        {
          base.Drop(dropInfo);
        }

        // The selection is cleared and refreshed after every drop that is not a file drop.
        NewSelectedPatterns(new CDPattern[0], /*refresh=*/ true);

      }
    }
    #endregion Drag and Drop OVERRIDES

    protected override bool CanAcceptData(IDropInfo dropInfo)
    {
      CDPattern target = dropInfo.TargetItem as CDPattern;
      CDPattern sourcePattern = dropInfo.Data as CDPattern;

      bool crystalSourceIsMixture = sourcePattern is CDMixturePattern;

      // A multiple selection arrives as a sequence, so the mixture check is redone over all its
      // items: one mixture among them is enough.
      if (dropInfo.Data is IEnumerable<CDPattern> enumerableData)
      {
        // Do not allow dragging patterns inside and outside mixtures together
        if (enumerableData.Any(p => p.Parent != null))
        {
          // A drag that holds both patterns inside a mixture (Parent set) and top-level patterns
          // is refused.
          if (enumerableData.Any(p => p.Parent is null)) {
            return false;
          }
        }

        crystalSourceIsMixture = enumerableData.Any(p => p is CDMixturePattern);
      }

      #region Allow only the dropping of mixtures on the root (insertposition.inside)
      if (target is CDCrystalPattern || target is CDObservedPattern)    //patterns cannot be dropped into a crystal or observed pattern
      {
        // Dropping onto the centre of a crystal or observed pattern would nest it, so that is
        // refused.
        if (dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter))
        {
          return false;
        }
      }
      #endregion

      if (crystalSourceIsMixture)   //Dropping a mixture back into itself
      {
        if (target is CDMixturePattern)   //this back into itself
        {
          return false;
        }
        else if (Patterns.Where(s => s is CDMixturePattern).SelectMany(s => (s as CDMixturePattern).Children).Any(c => c == target)) //Prevents dragging interior of a mixture into itself
        {
          // A mixture may not be dropped among the children of any top-level mixture.
          return false;
        }
        else if (target != null && dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter))
        {
          // A mixture may only go before or after another item, never onto its centre.
          return false;
        }
      }
      else
      {
        if (sourcePattern != null && target is CDMixturePattern)
        {
          // A single non-mixture pattern dropped on a mixture is accepted at any insert position.
          return true;
        }
        else if (sourcePattern != null && target != null && dropInfo.InsertPosition.HasFlag(RelativeInsertPosition.TargetItemCenter))
        {
          // Any other centre drop of a single pattern onto an item is refused.
          return false;
        }
      }

      return base.CanAcceptData(dropInfo);
    }
    #endregion Insert Data
    #region Delegate Commands

        /// <summary>
        /// Someone decided that all DelegateCommand.RaiseCanExecuteChanged should do a null check on the delegate, i.e. see this:
        /// https://stackoverflow.com/questions/53828482/why-am-i-not-supposed-to-check-null-before-calling-raisecommandcanexecutechange
        /// so I'm just making a helper here to avoid repeating the same null check everywhere
        /// </summary>
        private static System.Action<ICommand> RaiseCanExecuteChanged = (c) => { if (c != null) { ((DelegateCommandBase)c).RaiseCanExecuteChanged(); } };
        #endregion
  }
}
