using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GpxTool.Core;
using GpxTool.Gpx;
using GpxTool.Providers.Library;
using GpxTool.Settings;

namespace GpxTool.Shell.ViewModels;

/// <summary>
/// Branching. A variant is a track in its own file, in the folder of its
/// family's spine, and it meets the spine at its ends by junctions.
///
/// <para>
/// A variant <b>starts</b> at a point of the spine: <see cref="AddVariant"/>
/// writes that point into a file of its own - <c>Name_variant.gpx</c> - beside
/// the spine. <see cref="TakeOutAsVariant"/> cuts a run out of the spine into
/// such a file instead.
/// </para>
///
/// <para>
/// A variant <b>ends</b> where it is attached: picking <c>Attach here</c> waits
/// for the next press on the family's spine, which links the variant's end to
/// that point, while a press anywhere else cancels.
/// </para>
///
/// <para>
/// <b>Putting the link back.</b> A broken junction offers its repairs: link the
/// end again to the spine, put a lost spine point back, or detach the end.
/// </para>
/// </summary>
public sealed class VariantCommands : CommandPart
{
  private readonly SoloCommands soloCommands;

  public VariantCommands(CommandKit kit, SoloCommands solo)
      : base(kit) => soloCommands = solo;

  /// <summary>
  /// A variant's start, once its menu offers <c>Mark this as the start</c>: the
  /// open solo track and the spine point it starts at <i>on the map</i>.
  /// </summary>
  internal (OpenTrack?, int, string?) OnAVariantStart()
  {
    var (track, refusal) = OnOneRun("Verb.AddingAVariant");
    if (track is null)
    {
      return (null, 0, refusal);
    }

    if (Shell.Store is null)
    {
      return (null, 0, Strings["Refusal.NoLibraryOpen"]);
    }

    // A variant cannot start another variant.
    if (track.FamilySpine != null)
    {
      return (null, 0, Strings.Format("Refusal.VariantHasNoVariants", track.Name));
    }

    var selection = track.Selection.ClampedTo(track.Track);
    // The selection must be exactly the stack of points within the gesture radius of its start,
    // which is one point as seen on the map.
    if (!selection.Equals(Selection.StackAt(
          track.Track, selection.Start, Shell.Settings.GestureStackRadiusMetres)))
    {
      return (null, 0, Strings["Refusal.VariantStartsAtOnePoint"]);
    }

    return (track, selection.Start, null);
  }

  /// <summary>
  /// A variant's end to attach: the open solo variant and the end its single
  /// selected point stands on - its first or its last point - or the reason
  /// there is no such answer.
  /// </summary>
  internal (OpenTrack?, JunctionEnd, string?) OnAVariantEnd()
  {
    var (track, refusal) = OnOneRun("Verb.Attaching");
    if (track is null)
    {
      return (null, 0, refusal);
    }

    if (track.FamilySpine is null)
    {
      return (null, 0, Strings.Format("Refusal.NotAVariant", track.Name));
    }

    var selection = track.Selection.ClampedTo(track.Track);

    // Only a single point counts, and only at the first or the last point.
    if (selection.Equals(Selection.StackAt(
          track.Track, selection.Start, Shell.Settings.GestureStackRadiusMetres)))
    {
      // A selected stack can span several indices. Start is tested against the first point and End
      // against the last, so a stack at either end still counts.
      if (selection.Start == 0)
      {
        return (track, JunctionEnd.Start, null);
      }

      if (selection.End != track.Track.Count - 1)
      {
        return (null, 0, Strings["Refusal.AttachWantsAnEnd"]);
      }

      return (track, JunctionEnd.End, null);
    }

    return (null, 0, Strings["Refusal.AttachWantsAnEnd"]);
  }

  //
  // Attach [my] variant here
  //

  /// <summary>
  /// Begin picking the connection: the next press on a point of the variant's
  /// spine ends it there, and a press anywhere else calls it off.
  /// </summary>
  public void StartAttach()
  {
    var (variant, end, refusal) = OnAVariantEnd();
    if (variant is null)
    {
      Log.Invoke("attach: " + refusal + ".");
      return;
    }

    Shell.Attaching = (variant, end);
    Log.Invoke(
      $"attach {EndName(variant, end)}: click a point of {variant.FamilySpine!.Name}; anywhere else cancels.");
  }

  /// <summary>Call off a pending attach, if one waits.</summary>
  public void CancelAttach()
  {
    if (Shell.Attaching is null)
    {
      return;
    }

    Shell.Attaching = null;
    Log.Invoke("attach: cancelled.");
  }

  /// <summary>The family's spine was pressed: link that point, ending the variant there.</summary>
  public void AttachTo(int index)
  {
    var pick = Shell.Attaching;
    // With nothing waiting or the index off the spine, this only cancels. CancelAttach logs only
    // when an attach was in fact waiting.
    if (pick is not { } p || p.Item1.FamilySpine is not { } spine
        || index < 0 || index >= spine.Track.Count)
    {
      // Nothing waits, or the press lies outside the spine: nothing to link.
      CancelAttach();
      return;
    }

    // The pending attach is cleared before linking, so the next press is not taken as another
    // attach.
    Shell.Attaching = null;
    Attach(p.Item1, p.Item2, index);
  }

  /// <summary>
  /// The repairs of the one picked track's broken junctions, outside solo.
  /// </summary>
  public IReadOnlyList<Repair> Repairs()
  {
    // Repairs are offered only outside solo and only for exactly one picked track.
    if (Shell is { Solo: null, Picked: [var track] })
    {
      return RepairsOf(track, null);
    }

    return [];
  }

  /// <summary>The repairs of the broken junction marked in the tree, at the marked end.</summary>
  internal IReadOnlyList<Repair> RepairsAtMark()
  {
    if (Shell.Solo is null && Shell.RightBroken is (var track, var end))
    {
      return RepairsOf(track, end);
    }

    return [];
  }

  /// <summary>Run one of the marked junction's repairs.</summary>
  internal void RunRepair(string id) =>
    RepairsAtMark().FirstOrDefault(r => r.Id == id)?.Run();

  /// <summary>The repair's commands for one file: link again, restore the spine's point, or just detach.</summary>
  internal List<Repair> RepairsOf(OpenTrack? variant, JunctionEnd? only)
  {
    if (variant is not { Resolved.IsBroken: true, FamilySpine: { } spine })
    {
      return [];
    }

    var commands = new List<Repair>();
    // An end can have no junction at all. The pattern below skips a null as well as an attached
    // junction.
    foreach (var junction in new Junction?[] { variant.Resolved!.Start, variant.Resolved.End })
    {
      if (junction is not { IsAttached: false } broken
          || (only is JunctionEnd pick && broken.Mark.End != pick))
      {
        continue;
      }

      var end = broken.Mark.End;
      var name = EndName(variant, end);

      // The spine-side repair: relink to the same spot - and put the point
      // back, if the spine is where a point went missing.
      var index = broken.SpineIndex
                  ?? Figures.Nearest(spine.Track, broken.Mark.Latitude, broken.Mark.Longitude).Item1;
      // A negative index means there is no spine point to link to, and the link repair is then
      // left out.
      if (index >= 0)
      {
        var position = spine.Track[index];
        commands.Add(new Repair(
          "variant.addLink", variant, end,
          Strings.Format("Repair.Link", name),
          Strings.Format("Repair.LinkTip", name, spine.Name),
          (position.Latitude, position.Longitude),
          () => Attach(variant, end, index)));
      }

      // PutBack indexes the spine's points, so it is offered only when the spine has at least one.
      if (broken.State == JunctionState.Reordered && spine.Track.Count > 0)
      {
        commands.Add(new Repair(
          "variant.restoreSpinePoint", variant, end,
          Strings.Format("Repair.PutBack", spine.Name, name),
          Strings.Format("Repair.PutBackTip", spine.Name, variant.Name),
          (broken.Mark.Latitude, broken.Mark.Longitude),
          () => PutBack(variant, broken.Mark)));
      }

      commands.Add(new Repair(
        "variant.detachEnd", variant, end,
        Strings.Format("Command.DetachEnds", name),
        Strings.Format("Repair.DetachTip", variant.Name),
        null,
        () => Detach(variant, end)));
    }

    return commands;
  }

  /// <summary>Offer to add GPX files dropped on a track to its family as variants.</summary>
  public void ImportAsVariant(OpenTrack onto, IReadOnlyList<string> paths)
  {
    if (!Shell.Settings.Variants)
    {
      Log.Invoke("add as a variant: variants are switched off ([shell] variants in settings.ini).");
      return;
    }

    var spine = onto.FamilySpine ?? onto;
    // The family's files and the open files are both checked, so a dropped file is never added
    // twice.
    var have = Shell.Store?.FamilyOf(spine.Path).Select(f => f.Path).ToList() ?? [];
    var taking = new List<string>();
    foreach (var path in paths)
    {
      if (have.Any(f => Paths.Same(f, path))
          || Shell.Open.Any(o => Paths.Same(o.Path, path)))
      {
        Log.Invoke("add as a variant: " + Path.GetFileNameWithoutExtension(path) + " is already in the family.");
        continue;
      }

      try
      {
        var mapped = new GpxTrackMapper().Read(GpxDocument.Load(path), null);
        // Only a file that maps to exactly one track is taken.
        if (mapped is not [{} one])
        {
          Log.Invoke("add as a variant: " + Path.GetFileNameWithoutExtension(path)
                     + " holds more than one track.");
          continue;
        }

        // A file that already carries a variant mark is refused.
        if (one.Track.Variant != null)
        {
          Log.Invoke("add as a variant: " + Path.GetFileNameWithoutExtension(path)
                     + " is already a variant.");
          continue;
        }

        taking.Add(path);
      }
      catch (Exception ex)
      {
        Log.Invoke("! " + Path.GetFileNameWithoutExtension(path) + ": " + ex.Message);
      }
    }

    if (taking.Count == 0)
    {
      return;
    }

    var names = string.Join(", ", taking.Select(Path.GetFileNameWithoutExtension));
    Ask(Strings.Format(
          taking.Count == 1 ? "Question.ImportVariant" : "Question.ImportVariants",
          names, spine.Name),
      (Strings["Answer.AddIt"], () => InFamily(spine,
        (family, name) => Import(spine, family, name, taking))),
      (Strings["Answer.Cancel"], () => Log.Invoke("nothing was imported.")));
  }

  /// <summary>
  /// Copy the dropped tracks into the spine's family as its variants, in
  /// <b>one</b> edit: the spine moves into the family folder under the
  /// family's name, and each track is copied beside it, not yet attached.
  /// </summary>
  internal void Import(OpenTrack spine, string family, string name,
    List<string> taking)
  {
    var was = spine.Path;
    var wasName = spine.Name;
    // This is captured before the edit, so undo deletes the folder only when this import created
    // it and nothing else is left in it.
    var made = !Directory.Exists(family);
    // This list is shared by do and undo. Undo empties it, so a redo copies and opens the files
    // afresh.
    var imported = new List<OpenTrack>();
    LibraryModel.EnsureHistory(() => Editing.LaidOutThen(spine, () =>
    {
      var what = "Added " + string.Join(", ", taking.Select(Path.GetFileNameWithoutExtension))
                 + " as a variant of " + name;
      Edit([spine], what, new Dictionary<OpenTrack, string> { [spine] = what }, () =>
      {
        try
        {
          Directory.CreateDirectory(family);
          var spineFile = Path.Combine(family, name + Path.GetExtension(was));
          if (!Paths.Same(spine.Path, spineFile))
          {
            MoveFile(spine, spineFile);
            spine.Name = name;
          }

          foreach (var path in taking)
          {
            var base_ = TrackFile.Free(family, Path.GetFileNameWithoutExtension(path));
            var dest = Path.Combine(family, base_ + Path.GetExtension(path));
            File.Copy(path, dest);
            Rescanned();
            if (Open(dest) is { } variant)
            {
              // Marked as a variant at once; it is attached later.
              variant.Track.Variant = new VariantMark([]);
              // The copy only becomes a variant once the mark is written: the save writes it.
              variant.File.Dirty = true;
              variant.Name = base_;
              imported.Add(variant);
            }
          }

          Log.Invoke(what.ToLowerInvariant() + ", not yet attached.");
        }
        catch (Exception ex)
        {
          Log.Invoke("! adding a variant: " + ex.Message);
        }

        // The rescan runs after a failure too, so the library shows whatever did move.
        Rescanned();
      }, () =>
      {
        try
        {
          foreach (var variant in imported)
          {
            Shell.Open.Remove(variant);
            File.Delete(variant.Path);
          }

          imported.Clear();

          if (!Paths.Same(spine.Path, was))
          {
            MoveFile(spine, was);
            spine.Name = wasName;
          }

          if (made && Directory.Exists(family)
              && !Directory.EnumerateFileSystemEntries(family).Any())
          {
            Directory.Delete(family);
          }
        }
        catch (Exception ex)
        {
          Log.Invoke("! undoing the import: " + ex.Message);
        }

        Rescanned();
      });
    }));
  }

  //
  // Declaring a family
  //

  /// <summary>
  /// A plain track of the library, in the folder of an opened family spine,
  /// may share an end with a point of that spine - and then it reads as the
  /// spine's variant. Offer that reading whenever a file opens, and ask whether
  /// to declare the family; declining leaves the files as found.
  /// </summary>
  public void SuggestVariants(IReadOnlyList<OpenTrack> opened)
  {
    var store = Shell.Store;
    if (store is null)
    {
      return;
    }

    // A file holding several tracks is looked at only once, as DistinctBy keys on the file.
    foreach (var spine in opened
               .Where(o => o.Track.Variant is null && o.Track.Count > 0)
               .DistinctBy(o => o.File))
    {
      var folder = Path.GetDirectoryName(Path.GetFullPath(spine.Path))!;

      // Only a family's spine - the file named like its folder - takes
      // variants.
      if (!Path.GetFileName(folder).Equals(
            Path.GetFileNameWithoutExtension(spine.Path), StringComparison.OrdinalIgnoreCase))
      {
        continue;
      }

      var found = new List<(string Path, OpenTrack?, JunctionEnd[])>();
      // Candidates are plain single-track files in the spine's own folder, other than the spine
      // itself and not open already.
      foreach (var candidate in store.Files.Where(f =>
                 f is { Kind: LibraryFileKind.Track, IsVariant: false }
                 && f.Tracks is [_]
                 && Paths.Same(Path.GetDirectoryName(f.Path)!, folder)
                 && !Paths.Same(f.Path, spine.Path)
                 && !Shell.Open.Any(o => Paths.Same(o.Path, f.Path))))
      {
        try
        {
          var mapped = new GpxTrackMapper().Read(GpxDocument.Load(candidate.Path), null);
          if (mapped is not [{ Track.Count: > 0 } one])
          {
            continue;
          }

          // An end that shares its coordinates with a point of the spine is
          // an end the candidate meets it at.
          var track = one.Track;
          // An end counts only when a spine point has exactly its coordinates. A candidate with
          // neither end on the spine is not suggested.
          var ends = new[] { (JunctionEnd.Start, track[0]), (JunctionEnd.End, track[track.Count - 1]) }
                     .Where(e => SpineIndexOf(spine.Track, e.Item2) >= 0)
                     .Select(e => e.Item1)
                     .ToArray();
          if (ends.Length != 0)
          {
            found.Add((candidate.Path, null, ends));
          }
        }
        catch (Exception ex)
        {
          Log.Invoke("! " + candidate.Name + ": " + ex.Message);
        }
      }

      if (found.Count == 0)
      {
        continue;
      }

      var names = string.Join(", ",
        found.Select(f => Path.GetFileNameWithoutExtension(f.Path)));
      Ask(Strings.Format(
            found.Count == 1 ? "Question.DeclareVariant" : "Question.DeclareVariants",
            names, spine.Name),
        (Strings["Answer.Declare"], () => Declare(spine, found)),
        (Strings["Answer.NotNow"], () => Log.Invoke(names + ": left as found.")));
    }
  }

  /// <summary>
  /// The spine point a variant's end shares, or -1 - looked for by <e>value</e>,
  /// never by model equality: the spine compared is the same file read twice,
  /// whose points are equal in value and identical in nothing.
  /// </summary>
  internal static int SpineIndexOf(Track spine, TrackPoint at)
  {
    for (var i = 0; i < spine.Count; i++)
    {
      // Coordinates must be exactly equal, with no tolerance. The first spine point that matches
      // wins.
      if (spine[i].Latitude.Equals(at.Latitude)
          && spine[i].Longitude.Equals(at.Longitude))
      {
        return i;
      }
    }

    return -1;
  }

  /// <summary>
  /// Declare each file a variant of the spine, with one junction per end that
  /// meets the spine - one edit for every file.
  /// </summary>
  internal void Declare(OpenTrack spine,
    List<(string Path, OpenTrack?, JunctionEnd[] Ends)> found)
  {
    var declared = new List<(OpenTrack Row, VariantMark)>();
    foreach (var (path, _, ends) in found)
    {
      // A file that fails to open is skipped, and the others are still declared.
      if (Open(path) is not { } row)
      {
        continue;
      }

      var junctions = new List<JunctionMark>();
      junctions.AddRange(ends.Select(end =>
        Outing.MarkAt(spine.Track, SpineIndexOf(spine.Track, end == JunctionEnd.Start
          ? row.Track[0]
          : row.Track[row.Track.Count - 1]), end)));
      declared.Add((row, new VariantMark(junctions)));
    }

    if (declared.Count == 0)
    {
      return;
    }

    // Every declared file changes in this one edit, so one undo reverts them all.
    Edit([.. declared.Select(d => d.Row)],
      "Declared " + string.Join(", ", declared.Select(d => d.Row.Name))
      + " a variant of " + spine.Name,
      declared.ToDictionary(d => d.Row, _ => "Declared a variant of " + spine.Name),
      () =>
      {
        foreach (var (row, mark) in declared)
        {
          row.Track.Variant = mark;
        }
      });
  }

  /// <summary>
  /// Give a variant whose spine point was lost that point back - at the mark's
  /// recorded place - and renumber the family's other attached junctions from
  /// there; one edit for every file touched.
  /// </summary>
  internal void PutBack(OpenTrack variant, JunctionMark mark)
  {
    var spine = variant.FamilySpine!;
    var track = spine.Track;

    // The point goes into the segment it lies nearest, its elevation
    // interpolated between that segment's ends.
    var probe = new TrackPoint(mark.Latitude, mark.Longitude);
    // Each spine segment i..i+1 is scored by the detour a point makes through it: d(a,p) + d(p,b)
    // - d(a,b). By the triangle inequality this is never negative, and it is 0 when the point lies
    // on the segment. A one-point spine still yields segment 0, which scores 0, so the point is
    // appended after it.
    var insertAt = Enumerable.Range(0, Math.Max(track.Count - 1, 1))
      .MinBy(i => (i + 1 < track.Count
        ? Geo.Distance(track[i], probe) + Geo.Distance(probe, track[i + 1])
          - Geo.Distance(track[i], track[i + 1])
        : 0));
    var at = insertAt + 1;
    double? elevation = null;
    // The elevation is interpolated only between two neighbours that both carry one. Otherwise the
    // point goes in with no elevation.
    if (at < track.Count && track[insertAt].Elevation is { } before
        && track[at].Elevation is { } after)
    {
      var (a, b) = (Geo.Distance(track[insertAt], probe), Geo.Distance(probe, track[at]));
      // The elevation is weighted by distance along the two legs. With ends at 100 and 200, a = 30
      // and b = 70, the result is 100 + 100 * 30 / 100 = 130. When both legs are zero the earlier
      // end's elevation is used.
      elevation = a + b > 0 ? before + (after - before) * a / (a + b) : before;
    }

    // Every attached junction at or beyond the new point moves up one.
    var attached = spine.Variants
      .SelectMany(v => new[] { v.Resolved?.Start, v.Resolved?.End }
        .Where(j => j is { IsAttached: true })
        .Select(j => (Variant: v, Mark: j!.Value.Mark,
          Index: j.Value.SpineIndex!.Value >= at ? j.Value.SpineIndex!.Value + 1 : j.Value.SpineIndex!.Value)))
      .ToList();

    var what = "Put a point back on " + spine.Name + " for " + EndName(variant, mark.End);
    var others = attached.Select(a => a.Variant).Distinct().ToList();
    var documents = new Dictionary<OpenTrack, string>
    {
      [spine] = what,
      [variant] = what,
    };
    foreach (var v in others)
    {
      documents.TryAdd(v, "Recounted after a point was put back on " + spine.Name);
    }

    var changed = new List<OpenTrack> { spine, variant };
    // The variant is already in the list, so it is not added twice. TryAdd above keeps the
    // variant's own description.
    changed.AddRange(others.Where(v => !ReferenceEquals(v, variant)));
    Edit(changed, what, documents, () =>
    {
      track.Insert(at, new TrackPoint(mark.Latitude, mark.Longitude, elevation));
      foreach (var (v, old, index) in attached)
      {
        var junctions = new List<JunctionMark>();
        junctions.AddRange(v.Track.Variant!.Junctions.Select(j =>
          j == old ? Outing.MarkAt(track, index, old.End) : j));
        v.Track.Variant = new VariantMark(junctions);
      }

      // This block must come after the loop. The loop may already have rewritten another junction
      // of this same variant, and this line reads the updated mark, so neither change is lost.
      var marks = new List<JunctionMark>();
      marks.AddRange(variant.Track.Variant!.Junctions.Select(j =>
        j == mark ? Outing.MarkAt(track, at, mark.End) : j));
      variant.Track.Variant = new VariantMark(marks);
    });
  }

  /// <summary>Drop the variant's junction at one end - one edit.</summary>
  internal void Detach(OpenTrack variant, JunctionEnd end)
  {
    Edit([variant],
      Strings.Format("Command.DetachEnds", EndName(variant, end)),
      new Dictionary<OpenTrack, string> { [variant] = "Detached from " + variant.FamilySpine?.Name },
      () =>
      {
        var junctions = new List<JunctionMark>();
        // Only the junction at this end goes. The other end stays linked.
        junctions.AddRange((variant.Track.Variant?.Junctions ?? []).Where(j => j.End != end));
        variant.Track.Variant = new VariantMark(junctions);
      });
  }

  /// <summary>
  /// Link the variant's end to the spine's point at <paramref name="index"/>:
  /// a copy of that point goes onto the variant's end, and the junction at that
  /// end is replaced by one naming the point - one edit.
  /// </summary>
  internal void Attach(OpenTrack variant, JunctionEnd end, int index)
  {
    var spine = variant.FamilySpine!;
    var point = spine.Track[index];
    // This is a new point with the spine point's values, not the spine's own instance.
    var link = new TrackPoint(point.Latitude, point.Longitude, point.Elevation);
    var mark = Outing.MarkAt(spine.Track, index, end);
    var what = "Attached " + EndName(variant, end) + " to " + spine.Name;
    Edit([variant], what, new Dictionary<OpenTrack, string> { [variant] = what }, () =>
    {
      // The link point becomes the variant's new first or last point, so the variant grows by one.
      variant.Track.Insert(end == JunctionEnd.Start ? 0 : variant.Track.Count, link);
      var junctions = new List<JunctionMark>();
      // Any earlier junction at this end is dropped and replaced. A junction at the other end is
      // kept.
      junctions.AddRange((variant.Track.Variant?.Junctions ?? []).Where(j => j.End != end));
      junctions.Add(mark);
      variant.Track.Variant = new VariantMark(junctions);
    });
  }

  //
  // Detach ends
  //

  /// <summary>
  /// The track and the junctions at its single selected point, or the refusal
  /// why there is nothing to detach.
  /// </summary>
  internal (OpenTrack?, List<(OpenTrack Track, Junction Junction)>, string? refusal) OnAJunction()
  {
    var (track, refusal) = OnOneRun("Verb.Detaching");
    if (track is null)
    {
      return (null, [], refusal);
    }

    var selection = track.Selection.ClampedTo(track.Track);
    if (!selection.Equals(Selection.StackAt(
          track.Track, selection.Start, Shell.Settings.GestureStackRadiusMetres)))
    {
      return (null, [], Strings["Refusal.DetachWantsOnePoint"]);
    }

    var junctions = CommandPart.JunctionsAt(track, selection.Indices.ToHashSet());
    if (junctions.Count <= 0)
    {
      return (null, [], Strings["Refusal.NoJunctionHere"]);
    }

    return (track, junctions, null);
  }

  public void DetachEnd()
  {
    var (track, junctions, refusal) = OnAJunction();

    // With no junction selected, the broken junction marked in the tree is
    // detached instead, when it offers that repair.
    if (track is null
        && RepairsAtMark().FirstOrDefault(r => r.Id == "variant.detachEnd") is { } detach)
    {
      detach.Run();
      return;
    }

    if (track is null)
    {
      Log.Invoke("detach: " + refusal + ".");
      return;
    }

    var selection = track.Selection.ClampedTo(track.Track);
    var detached = CommandPart.Detaches([(track, selection.Indices)]);
    Edit([.. detached.Select(d => d.Item1)],
      Strings.Format("Command.DetachEnds", string.Join(", ", junctions.Select(EndName))),
      detached.ToDictionary(d => d.Item1,
        d => "Detached from " + d.Item1.FamilySpine?.Name),
      () =>
      {
        foreach (var (open, variant) in detached)
        {
          open.Track.Variant = variant;
        }
      });
  }

  /// <summary>
  /// <c>Take out of the family</c>: the picked variants leave their families,
  /// each moved up beside its family's folder. A pick that is not all variants
  /// is refused.
  /// </summary>
  public void LeaveFamily()
  {
    var leaving = Shell.Picked.ToList();
    if (Shell.Solo != null || leaving.Count == 0 || leaving.Any(o => o.FamilySpine is null))
    {
      Log.Invoke("take out of the family: pick variants in the workspace.");
      return;
    }

    // Where each leaving variant and each family's spine lives now, for undo:
    // dissolving a family may move its spine.
    var were = leaving.Select(v => (Track: v, From: v.Path, Name: v.Name)).ToList();
    var spines = leaving.Select(v => v.FamilySpine!).Distinct()
      .Select(s => (Track: s, From: s.Path)).ToList();
    Edit(leaving, "Took " + string.Join(", ", leaving.Select(v => v.Name))
                  + " out of the family",
      leaving.ToDictionary(v => v, v => "Taken out of the family " + v.FamilySpine!.Name),
      () =>
      {
        try
        {
          foreach (var variant in leaving)
          {
            // This is the parent of the variant's folder, so the variant lands beside its family
            // folder.
            var folder = Path.GetDirectoryName(
              Path.GetDirectoryName(Path.GetFullPath(variant.Path)))!;
            var name = TrackFile.Free(folder, Path.GetFileNameWithoutExtension(variant.Path));
            variant.Track.Variant = null;
            MoveFile(variant, Path.Combine(folder, name + Path.GetExtension(variant.Path)));
            variant.Name = name;
          }

          foreach (var (spine, _) in spines)
          {
            Dissolve(spine);
          }

          Log.Invoke("took " + string.Join(", ", leaving.Select(v => v.Name))
                     + " out of the family.");
        }
        catch (Exception ex)
        {
          Log.Invoke("! take out of the family: " + ex.Message);
        }

        Rescanned();
      },
      () =>
      {
        try
        {
          // Spines go back first. Dissolving may have moved a spine out of its family folder, and
          // recreating that folder here is what lets the variants move back into it.
          foreach (var (spine, home) in spines)
          {
            if (!Paths.Same(spine.Path, home))
            {
              Directory.CreateDirectory(Path.GetDirectoryName(home)!);
              MoveFile(spine, home);
            }
          }

          foreach (var (variant, home, name) in were)
          {
            MoveFile(variant, home);
            variant.Name = name;
          }
        }
        catch (Exception ex)
        {
          Log.Invoke("! undoing take out of the family: " + ex.Message);
        }

        Rescanned();
      });
  }

  /// <summary>
  /// <c>Make a variant</c> of the picked tracks: a plain track and a family's
  /// spine (see <see cref="OnATrackAndASpine"/>).
  /// </summary>
  public void Demote() => Demote(Shell.Picked);

  /// <summary>
  /// A library file dropped on a family's row: the dropped track becomes a
  /// variant of that family, exactly as <c>Demote</c> would. Refused where the
  /// row is not a family or the file is not a plain track of the library.
  /// </summary>
  public void DropOnto(OpenTrack onto, string path)
  {
    if (SpineOf(onto) is not { } spine)
    {
      Log.Invoke("make a variant: " + onto.Name + " is not a family - drop onto a family's row.");
      return;
    }

    // A plain library track is the only member of its own family. A path in a larger family, or
    // unknown to the library, is refused.
    if (Shell.Store?.FamilyOf(path) is not [_])
    {
      Log.Invoke("make a variant: " + Path.GetFileNameWithoutExtension(path)
                 + " is not a plain track of the library.");
      return;
    }

    if (Open(path) is { } track)
    {
      Demote([track, spine]);
    }
  }

  /// <summary>
  /// A row's family spine - a variant's own spine, or the row itself when it
  /// is one - or <c>null</c> where the row belongs to no family at all; the
  /// drag's target test.
  /// </summary>
  public static OpenTrack? SpineOf(OpenTrack row) => row.FamilySpine ?? (row.Variants.Count > 0 ? row : null);

  /// <summary>
  /// Make the plain track of the pick a variant of the picked spine, not yet
  /// attached: its file moves into the spine's family folder - one edit.
  /// </summary>
  /// <param name="picked">
  /// The two tracks picked: one plain track and one family spine, in any order.
  /// </param>
  internal void Demote(IReadOnlyList<OpenTrack> picked)
  {
    var (track, spine, refusal) = OnATrackAndASpine(picked);
    if (track is null)
    {
      Log.Invoke("make a variant: " + refusal + ".");
      return;
    }

    var wasName = track.Name;
    var was = track.Path;
    var family = Path.GetDirectoryName(Path.GetFullPath(spine!.Path))!;
    Edit([track], "Made " + track.Name + " a variant of " + spine.Name,
      new Dictionary<OpenTrack, string> { [track] = "Made a variant of " + spine.Name },
      () =>
      {
        track.Track.Variant = new VariantMark([]);
        try
        {
          // A file already in the family folder stays where it is and keeps its name.
          if (!Paths.Same(Path.GetDirectoryName(Path.GetFullPath(track.Path))!, family))
          {
            var name = TrackFile.Free(family, Path.GetFileNameWithoutExtension(track.Path));
            MoveFile(track, Path.Combine(family, name + Path.GetExtension(track.Path)));
            track.Name = name;
          }

          Log.Invoke($"made {track.Name} a variant of {spine.Name}, not yet attached.");
        }
        catch (Exception ex)
        {
          Log.Invoke("! making a variant: " + ex.Message);
        }

        Rescanned();
      },
      () =>
      {
        try
        {
          if (!Paths.Same(track.Path, was))
          {
            MoveFile(track, was);
            track.Name = wasName;
          }
        }
        catch (Exception ex)
        {
          Log.Invoke("! undoing make a variant: " + ex.Message);
        }

        Rescanned();
      });
  }

  /// <summary>
  /// The pick as a plain track and a family spine, outside solo, or the refusal
  /// why it is not: exactly two tracks, neither a variant, one of them a spine
  /// and the other a file holding only that one track.
  /// </summary>
  internal (OpenTrack? Track, OpenTrack? Spine, string? Refusal) OnATrackAndASpine(
    IReadOnlyList<OpenTrack> picked)
  {
    if (Shell.Solo is not null)
    {
      return (null, null, Strings["Refusal.NotInSolo"]);
    }

    if (picked is null || picked.Count != 2)
    {
      return (null, null, Strings["Refusal.DemoteWantsASpine"]);
    }

    if (picked.FirstOrDefault(o => o.FamilySpine is not null) is { } variant)
    {
      return (null, null, Strings.Format("Refusal.AlreadyAVariant", variant.Name));
    }

    var spines = picked.Where(o => o.Variants.Count > 0).ToList();
    if (spines.Count == 0)
    {
      return (null, null, Strings["Refusal.DemoteWantsASpine"]);
    }

    // Two spines are refused, since a track with variants cannot become one.
    if (spines.Count == 2)
    {
      return (null, null, Strings.Format("Refusal.DemoteHasVariants", spines[1].Name));
    }

    var track = picked.Single(o => !ReferenceEquals(o, spines[0]));
    // The track must be the only open track of its file, so the move below carries exactly one
    // track.
    if (Shell.Open.Count(o => ReferenceEquals(o.File, track.File)) <= 1)
    {
      return (track, spines[0], null);
    }

    return (null, null, Strings.Format("Refusal.DemoteOneTrack", track.Name));
  }

  /// <summary>
  /// Add a variant starting at the marked spine point, in its own file beside
  /// the spine, and open it solo.
  /// </summary>
  public void AddVariant()
  {
    var (track, index, refusal) = OnAVariantStart();
    if (track is null)
    {
      Log.Invoke("add a variant: " + refusal + ".");
      return;
    }

    var start = track.Track[index];
    // The new variant's only point is the spine point, with its junction at the start.
    var mark = new VariantMark([Outing.MarkAt(track.Track, index, JunctionEnd.Start)]);
    InFamily(track, (family, name) =>
      NewVariant(track, family, name, [start], mark,
        "Added a variant to " + name, [], () => { }, true));
  }

  /// <summary>
  /// Take the selected run of a track out as a variant: the run goes into its
  /// own file, joined to the spine at both ends, and the points between the
  /// run's ends leave the spine.
  /// </summary>
  public void TakeOutAsVariant()
  {
    var (track, refusal) = OnASpineRun();
    if (track is null)
    {
      Log.Invoke("take out as a variant: " + refusal + ".");
      return;
    }

    var selection = track.Selection;
    var bounds = selection.ClampedTo(track.Track);
    var (from, to) = (bounds.Start, bounds.End);
    // The run includes both ends, so the variant starts and ends on points the spine keeps.
    var run = track.Track.Points.Skip(from).Take(to - from + 1).ToList();
    // The spine keeps points 0..from and to..last, so the run's far end lands at from + 1. With 10
    // points, from 3 and to 7, that leaves points 0-3 and 7-9, seven points in all, and old point
    // 7 sits at index 4. The marks are taken on this copy because it matches the spine after
    // changeSpine has run.
    var remainder = new List<TrackPoint>([.. track.Track.Points.Take(from + 1), .. track.Track.Points.Skip(to)]);
    var castOff = new Track(null, remainder);
    var mark = new VariantMark([
      Outing.MarkAt(castOff, from, JunctionEnd.Start),
      Outing.MarkAt(castOff, from + 1, JunctionEnd.End),
    ]);
    // These are the indices strictly inside the run. For from 3 and to 7 they are 4, 5 and 6. When
    // the two ends are neighbours the list is empty and the spine loses nothing.
    var between = Enumerable.Range(from + 1, to - from - 1).ToList();

    InFamily(track, (family, name) =>
      NewVariant(track, family, name, run, mark,
        $"Took {from}-{to} of {name} out as a variant", between,
        () =>
        {
          if (between.Count > 0)
          {
            track.Track.Delete(Selection.Between(from + 1, to - 1));
          }
        },
        false));
  }

  /// <summary>
  /// The one open track whose selected run may be taken out as a variant:
  /// with a library open, and not itself a variant.
  /// </summary>
  internal (OpenTrack?, string?) OnASpineRun()
  {
    var (track, refusal) = OnARange("Verb.TakingOut");
    if (track is null)
    {
      return (null, refusal);
    }

    if (Shell.Store is null)
    {
      return (null, Strings["Refusal.NoLibraryOpen"]);
    }

    return track.FamilySpine is null
      ? (track, null)
      : (null, Strings.Format("Refusal.VariantHasNoVariants", track.Name));
  }

  /// <summary>
  /// Write a new variant <c>name + "_variant"</c> beside the spine, in one edit:
  /// the spine moves into its family folder under the family's name, the
  /// junctions at <paramref name="taken"/> are detached, and undo deletes the
  /// variant and moves the spine back.
  /// </summary>
  internal void NewVariant(OpenTrack track, string family, string name,
    IReadOnlyList<TrackPoint> points, VariantMark mark, string what,
    IEnumerable<int> taken, Action changeSpine, bool enterSolo)
  {
    var was = track.Path;
    var wasName = track.Name;
    // This is captured before the edit, so undo removes the folder only if this edit made it and
    // it is empty.
    var made = !Directory.Exists(family);
    OpenTrack? variant = null;
    LibraryModel.EnsureHistory(() => Editing.LaidOutThen(track, () =>
    {
      DetachingThen([track], [(track, taken)], what,
        new Dictionary<OpenTrack, string> { [track] = what }, () =>
        {
          try
          {
            Directory.CreateDirectory(family);
            var spineFile = Path.Combine(family, name + Path.GetExtension(was));
            if (!Paths.Same(track.Path, spineFile))
            {
              MoveFile(track, spineFile);
              track.Name = name;
            }

            // A redo writes the variant's document again rather than a new file.
            if (variant is null)
            {
              // By now the spine has moved, so the new file is written beside it in the family
              // folder.
              variant = Written(TrackFile.Write(Shell.Mapper, track.Path, name + "_variant", points, mark, null));
            }
            else
            {
              variant.File.Document.Save(variant.Path);
              Shell.Open.Add(variant);
              Rescanned();
            }

            // This runs after the variant is written, and the run was copied before the edit, so
            // deleting spine points here cannot reach the variant's points.
            changeSpine();
            Log.Invoke(what.ToLowerInvariant() + ": " + variant?.Name + ".");
          }
          catch (Exception ex)
          {
            Log.Invoke("! a new variant: " + ex.Message);
          }
        }, () =>
        {
          try
          {
            if (variant is not null)
            {
              Shell.Open.Remove(variant);
              File.Delete(variant.Path);
            }

            if (!Paths.Same(track.Path, was))
            {
              MoveFile(track, was);
              track.Name = wasName;
            }

            if (made && Directory.Exists(family)
                && !Directory.EnumerateFileSystemEntries(family).Any())
            {
              Directory.Delete(family);
            }
          }
          catch (Exception ex)
          {
            Log.Invoke("! undoing the variant: " + ex.Message);
          }

          Rescanned();
        });

      // Solo is entered only after the edit, and only when a variant was actually written.
      if (enterSolo && variant is not null)
      {
        soloCommands.EnterSolo(variant, 0, null);
      }
    }));
  }
}
