#nullable disable
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using WoollyRhino;

namespace WoollyRhino.ColorTool
{
    /// ------------------------------------------------------------------
    /// wrColor — Hair Strand Color Tool
    ///
    /// RootColor and TipColor are stored in the object's user dictionary
    /// as three integer keys each (RootR/RootG/RootB, TipR/TipG/TipB).
    /// This command reads those values, presents a dialog showing the
    /// current gradient and a picker for the new target gradient, then
    /// remaps every vertex color in the mesh using linear interpolation
    /// along the root→tip axis and writes the result back.
    ///
    /// Fallback: if dictionary colors are absent, the command scans
    /// vertex colors for the darkest (root) and lightest (tip) samples
    /// and uses those as the source gradient.
    /// ------------------------------------------------------------------
    public sealed class WrColorCommand : Command
    {
        public WrColorCommand() => Instance = this;
        public static WrColorCommand Instance { get; private set; }
        public override string EnglishName => "wrColor";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            EditHairColors();
            return Result.Success;
        }

        // -------------------------------------------------------------------
        // Main entry
        // -------------------------------------------------------------------

        private void EditHairColors()
        {
            var doc = RhinoDoc.ActiveDoc;

            if (RhinoGet.GetOneObject("Select fur/hair mesh", false, ObjectType.Mesh, out ObjRef objRef) != Result.Success
                || objRef == null) return;

            var mesh = objRef.Mesh();
            var rhinoObj = doc.Objects.Find(objRef.ObjectId);

            if (mesh == null) { RhinoApp.WriteLine("ERROR: Selection is not a mesh."); return; }
            // RemapGradient and ScanRootTip both index VertexColors, and ScanRootTip reads index 0
            // unconditionally.
            if (mesh.VertexColors.Count == 0) { RhinoApp.WriteLine("ERROR: Mesh has no vertex colors."); return; }

            // ── Read stored colors from user dictionary ──────────────────
            Color stRoot = ReadDictColor(rhinoObj, "RootColor", Color.Empty);
            Color stTip = ReadDictColor(rhinoObj, "TipColor", Color.Empty);

            // ── Auto-detect if not stored ────────────────────────────────
            if (stRoot == Color.Empty || stTip == Color.Empty)
            {
                ScanRootTip(mesh, out Color autoRoot, out Color autoTip);
                // Each end is filled on its own, so a stored root can pair with a detected tip.
                if (stRoot == Color.Empty) stRoot = autoRoot;
                if (stTip == Color.Empty) stTip = autoTip;
                RhinoApp.WriteLine($"Root/tip colors not found in mesh metadata — " +
                                   $"auto-detected Root {ColorHex(stRoot)}  Tip {ColorHex(stTip)}.");
            }
            else
            {
                RhinoApp.WriteLine($"Loaded from metadata — Root {ColorHex(stRoot)}  Tip {ColorHex(stTip)}");
            }

            // The dialog works on its own copies of the new colors; they are
            // only written back and applied to the mesh when the user confirms.
            Color curRoot = stRoot, curTip = stTip;
            Color newRoot = stRoot, newTip = stTip;

            // The current gradient is what the remap treats as the old axis; the new gradient only
            // reaches the mesh after Apply.
            if (!ShowColorDialog(ref curRoot, ref curTip, ref newRoot, ref newTip))
                return;   // user cancelled — mesh untouched

            // ── Remap vertex colors ──────────────────────────────────────
            RemapGradient(mesh, curRoot, curTip, newRoot, newTip);

            // Write the new colors back to the same object
            doc.Objects.Replace(objRef.ObjectId, mesh);

            // Update user dictionary
            var updated = doc.Objects.Find(objRef.ObjectId);
            // The object is looked up again after Replace, and the colours are stored on that
            // result.
            if (updated != null)
            {
                // Attributes are changed on a copy and handed to ModifyAttributes so the document
                // records the change.
                var attr = updated.Attributes.Duplicate();
                WriteDictColor(attr.UserDictionary, "RootColor", newRoot);
                WriteDictColor(attr.UserDictionary, "TipColor", newTip);
                doc.Objects.ModifyAttributes(updated, attr, false);
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine($"✓ {mesh.VertexColors.Count} vertex colors updated — " +
                               $"Root: {ColorHex(newRoot)}   Tip: {ColorHex(newTip)}");
        }

        // -------------------------------------------------------------------
        // Per-vertex remap along the root→tip color axis
        //
        // For each vertex color V:
        //   1. Project V onto the (oldRoot→oldTip) RGB vector to get t ∈ [0,1]
        //      using the dot product of (V - oldRoot) · (oldTip - oldRoot)
        //      divided by |oldTip - oldRoot|².
        //   2. Reconstruct the color at position t in the new gradient:
        //      newV = Lerp(newRoot, newTip, t)
        //
        // Clamps t to [0,1] so vertex colors that lie slightly outside
        // the axis are still handled cleanly.
        // -------------------------------------------------------------------
        private void RemapGradient(Mesh mesh, Color oldRoot, Color oldTip, Color newRoot, Color newTip)
        {
            // Direction vector of old gradient axis in RGB space
            float oRootR = oldRoot.R, oRootG = oldRoot.G, oRootB = oldRoot.B;
            float oTipR = oldTip.R, oTipG = oldTip.G, oTipB = oldTip.B;

            float axisR = oTipR - oRootR;
            float axisG = oTipG - oRootG;
            float axisB = oTipB - oRootB;
            // Squared length of the old axis, used as the projection divisor. Black root to white
            // tip gives 3 × 255² = 195075.
            float axisLen2 = axisR * axisR + axisG * axisG + axisB * axisB;

            // Below 1.0 the only possible value is 0, since channels are whole numbers, so this
            // guards the division by zero when old root and tip are equal.
            bool degenerate = axisLen2 < 1.0f; // root and tip colors are nearly identical

            for (int i = 0; i < mesh.VertexColors.Count; i++)
            {
                Color v = mesh.VertexColors[i];

                // Project V onto the root→tip axis to get t
                float t;
                if (degenerate)
                {
                    // With no axis to project on, every vertex maps to the new root colour.
                    t = 0.0f; // all hair uses root color — keep consistent
                }
                else
                {
                    float dR = v.R - oRootR;
                    float dG = v.G - oRootG;
                    float dB = v.B - oRootB;
                    // Scalar projection of V onto the axis. With root (0,0,0), tip (200,100,0) and
                    // V (100,50,0), t = 25000 / 50000 = 0.5.
                    t = (dR * axisR + dG * axisG + dB * axisB) / axisLen2;
                    // Colours off the axis or beyond either end can project below 0 or above 1;
                    // clamping pins them to the new root or tip.
                    t = WrMath.Clamp(t, 0f, 1f);
                }

                // Reconstruct at t in the new gradient
                mesh.VertexColors[i] = LerpColor(newRoot, newTip, t);
            }
        }

        // -------------------------------------------------------------------
        // Fallback: derive root/tip colors from vertex luminance extremes
        // -------------------------------------------------------------------
        private void ScanRootTip(Mesh mesh, out Color root, out Color tip)
        {
            float darkest = float.MaxValue;
            float lightest = float.MinValue;
            // Seeding with the first colour assumes at least one vertex colour; EditHairColors
            // checks this before calling.
            root = mesh.VertexColors[0];
            tip = mesh.VertexColors[0];

            for (int i = 0; i < mesh.VertexColors.Count; i++)
            {
                Color c = mesh.VertexColors[i];
                // Rec. 601 luma weights, so green counts most. Pure green (0,255,0) scores about
                // 149.7 and pure red about 76.2.
                float lum = 0.299f * c.R + 0.587f * c.G + 0.114f * c.B;
                // Strict comparisons keep the first vertex found on a tie for both darkest and
                // lightest.
                if (lum < darkest) { darkest = lum; root = c; }
                if (lum > lightest) { lightest = lum; tip = c; }
            }
        }

        // -------------------------------------------------------------------
        // Eto dialog
        // -------------------------------------------------------------------
        private bool ShowColorDialog(ref Color curRoot, ref Color curTip,
                                     ref Color newRoot, ref Color newTip)
        {
            // The pickers edit these locals, so Cancel leaves the caller's colours unchanged.
            var tmpNewRoot = newRoot;
            var tmpNewTip = newTip;
            var applied = false;

            // --- Row caption label ---
            Eto.Forms.Label NewRowLabel(string cap)
            {
                var lbl = new Eto.Forms.Label { Text = cap, Width = 100 };
                lbl.VerticalAlignment = Eto.Forms.VerticalAlignment.Center;
                return lbl;
            }

            // --- Preview swatches ---
            Eto.Forms.Panel MakeSwatch(Color c) => new Eto.Forms.Panel { BackgroundColor = ToEto(c), Size = new Eto.Drawing.Size(44, 26) };
            Eto.Forms.Label MakeHex(Color c)
            {
                var lbl = new Eto.Forms.Label
                {
                    Text = ColorHex(c),
                    Width = 64
                };
                lbl.VerticalAlignment = Eto.Forms.VerticalAlignment.Center;
                lbl.Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Default, 9);
                return lbl;
            }

            var curRootSwatch = MakeSwatch(curRoot);
            var curRootHex = MakeHex(curRoot);
            var curTipSwatch = MakeSwatch(curTip);
            var curTipHex = MakeHex(curTip);

            var newRootSwatch = MakeSwatch(tmpNewRoot);
            var newRootHex = MakeHex(tmpNewRoot);
            var btnNewRootPick = new Eto.Forms.Button { Text = "Pick…", Width = 56 };
            btnNewRootPick.Click += delegate
            {
                // A cancelled picker leaves the previous choice and its swatch as they were.
                if (!PickColor(tmpNewRoot, out var result)) return;
                tmpNewRoot = result;
                newRootSwatch.BackgroundColor = ToEto(tmpNewRoot);
                newRootHex.Text = ColorHex(tmpNewRoot);
            };

            var newTipSwatch = MakeSwatch(tmpNewTip);
            var newTipHex = MakeHex(tmpNewTip);
            var btnNewTipPick = new Eto.Forms.Button { Text = "Pick…", Width = 56 };
            btnNewTipPick.Click += delegate
            {
                if (!PickColor(tmpNewTip, out var result)) return;
                tmpNewTip = result;
                newTipSwatch.BackgroundColor = ToEto(tmpNewTip);
                newTipHex.Text = ColorHex(tmpNewTip);
            };

            var btnApply = new Eto.Forms.Button { Text = "Apply", Width = 72 };

            var btnCancel = new Eto.Forms.Button { Text = "Cancel", Width = 72 };

            // Horizontal divider line
            Eto.Forms.Panel MakeDivider() => new Eto.Forms.Panel
            {
                Height = 1,
                BackgroundColor = Eto.Drawing.Colors.DarkGray
            };

            var tc = new Eto.Forms.TableLayout { Spacing = new Eto.Drawing.Size(10, 8) };

            var dlg = new Eto.Forms.Dialog
            {
                Title = "Hair Strand Colors",
                Padding = new Eto.Drawing.Padding(16),
                Resizable = false
            };

            // applied is set before Close because ShowModal returns as soon as the dialog closes
            // and the flag is read afterwards.
            btnApply.Click += delegate { applied = true; dlg.Close(); };
            btnCancel.Click += delegate { dlg.Close(); };

            // Current section
            tc.Rows.Add(new Eto.Forms.TableRow(
                new Eto.Forms.TableCell(new Eto.Forms.Label
                {
                    Text = "CURRENT GRADIENT (on mesh)",
                    Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 9)
                })));
            tc.Rows.Add(new Eto.Forms.TableRow(
                NewRowLabel("Current Root"),
                new Eto.Forms.TableCell(curRootSwatch, false),
                new Eto.Forms.TableCell(curRootHex, false),
                new Eto.Forms.TableCell(new Eto.Forms.Panel { Width = 56 }, false)));
            tc.Rows.Add(new Eto.Forms.TableRow(
                NewRowLabel("Current Tip"),
                new Eto.Forms.TableCell(curTipSwatch, false),
                new Eto.Forms.TableCell(curTipHex, false),
                new Eto.Forms.TableCell(new Eto.Forms.Panel { Width = 56 }, false)));

            tc.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(MakeDivider(), true)));

            // New section
            tc.Rows.Add(new Eto.Forms.TableRow(
                new Eto.Forms.TableCell(new Eto.Forms.Label
                {
                    Text = "NEW GRADIENT (target)",
                    Font = new Eto.Drawing.Font(Eto.Drawing.SystemFont.Bold, 9)
                })));
            tc.Rows.Add(new Eto.Forms.TableRow(
                NewRowLabel("New Root"),
                new Eto.Forms.TableCell(newRootSwatch, false),
                new Eto.Forms.TableCell(newRootHex, false),
                new Eto.Forms.TableCell(btnNewRootPick, false)));
            tc.Rows.Add(new Eto.Forms.TableRow(
                NewRowLabel("New Tip"),
                new Eto.Forms.TableCell(newTipSwatch, false),
                new Eto.Forms.TableCell(newTipHex, false),
                new Eto.Forms.TableCell(btnNewTipPick, false)));

            tc.Rows.Add(new Eto.Forms.TableRow(new Eto.Forms.TableCell(
                new Eto.Forms.Panel { Height = 4 })));

            // Apply / Cancel
            tc.Rows.Add(new Eto.Forms.TableRow(
                new Eto.Forms.TableCell(new Eto.Forms.StackLayout
                {
                    Orientation = Eto.Forms.Orientation.Horizontal,
                    HorizontalContentAlignment = Eto.Forms.HorizontalAlignment.Right,
                    Spacing = 8,
                    Items = { btnCancel, btnApply }
                }, true)));

            dlg.Content = tc;
            // Blocks until Apply, Cancel or the window close box; only Apply sets applied.
            dlg.ShowModal(RhinoEtoApp.MainWindow);

            if (applied)
            {
                newRoot = tmpNewRoot;
                newTip = tmpNewTip;
            }

            return applied;
        }

        // -------------------------------------------------------------------
        // Color math
        // -------------------------------------------------------------------
        private Color LerpColor(Color a, Color b, float t)
        {
            // Clamped again here so any t outside [0,1] still yields channels within 0–255.
            t = WrMath.Clamp(t, 0f, 1f);
            // Linear interpolation directly in sRGB. No gamma conversion.
            return Color.FromArgb(255,
                (int)Math.Round(a.R + (b.R - a.R) * t),
                (int)Math.Round(a.G + (b.G - a.G) * t),
                (int)Math.Round(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Alpha is left out, so colours differing only in alpha show the same text.
        /// </summary>
        private string ColorHex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

        private Eto.Drawing.Color ToEto(Color c)
            => new Eto.Drawing.Color(c.R / 255f, c.G / 255f, c.B / 255f, 1f);

        // -------------------------------------------------------------------
        // PickColor — Eto ColorDialog, returns normalized Color
        // -------------------------------------------------------------------
        private bool PickColor(Color current, out Color result)
        {
            var cd = new Eto.Forms.ColorDialog { Color = ToEto(current) };
            if (cd.ShowDialog(RhinoEtoApp.MainWindow) == Eto.Forms.DialogResult.Ok)
            {
                var ec = cd.Color;
                // Alpha is always 255 here; Eto channels are 0–1, so 0.5 becomes round(127.5) =
                // 128.
                result = Color.FromArgb(
                    (int)Math.Round(ec.R * 255f),
                    (int)Math.Round(ec.G * 255f),
                    (int)Math.Round(ec.B * 255f));
                return true;
            }
            result = current;
            return false;
        }

        // -------------------------------------------------------------------
        // Dictionary helpers
        // -------------------------------------------------------------------
        private Color ReadDictColor(RhinoObject obj, string prefix, Color fallback)
        {
            if (obj == null) return fallback;
            var ud = obj.Attributes.UserDictionary;
            // Only the R key is checked; a missing G or B reads as 0 rather than falling back.
            if (!ud.ContainsKey(prefix + "R")) return fallback;
            // The three-argument FromArgb is opaque, so a stored colour never equals Color.Empty
            // and is never re-detected. Values outside 0–255 make it throw.
            return Color.FromArgb(ud.GetInteger(prefix + "R", 0),
                                  ud.GetInteger(prefix + "G", 0),
                                  ud.GetInteger(prefix + "B", 0));
        }

        private void WriteDictColor(Rhino.Collections.ArchivableDictionary ud,
                                    string prefix, Color c)
        {
            // Channels are stored as integers under prefix plus R, G or B, matching what
            // ReadDictColor reads.
            ud.Set(prefix + "R", (int)c.R);
            ud.Set(prefix + "G", (int)c.G);
            ud.Set(prefix + "B", (int)c.B);
        }
    }
}
