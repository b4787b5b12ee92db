// BRATENO's jobs on kOS GUI widgets through the booted host: the script makes a window with
// GUI(width, height) and its labels, the jobs write them, and each frame's OnGUI draws what is shown.
using System.Linq;
using kOS.Safe.Encapsulation;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Each test boots its own host, builds a kOS window by script, calls BRATENO suffixes on it,
    /// then checks both what the script printed and the marks the last frame's OnGUI left in
    /// GUI.Drawn, so a WAIT 1 must run before any drawn rect is read.
    /// </summary>
    public class GuiTests
    {
        // what the last frame's OnGUI drew with this text
        static GUI.Mark At(string text) { return GUI.Drawn.Single(m => m.text == text); }

        [Fact]
        public void HudApplyWritesTheLabelsTheWindowDraws()
        {
            using (var b = new Booted())
            {
                b.Run("SET g TO GUI(400, 300). SET a TO g:ADDLABEL(\"one\"). SET c TO g:ADDLABEL(\"two\"). g:SHOW().");
                // HDAPPLY takes four lists in order (label/image pairs, label/width pairs,
                // label/horizontal/vertical margin triples, label/text pairs) plus the blank image
                // name; TDHIDE and HDAPPLY each print an empty line on success, which is where the
                // two leading newlines come from.
                string o = b.Run("PRINT ADDONS:BRATENO:TDHIDE(\"blank.png\"). PRINT ADDONS:BRATENO:HDAPPLY(LIST(LIST(a, \"hud/fpm.png\", c, \"blank.png\"), "
                    + "LIST(a, 32), LIST(a, 5, 7), LIST(c, \"SPD 250\")), \"blank.png\"). "
                    + "PRINT a:IMAGE + \" \" + a:STYLE:WIDTH + \" \" + a:STYLE:MARGIN:V + \" \" + c:TEXT + \" \" + c:VISIBLE. WAIT 1.");
                // LIST(a, 5, 7) sets a's horizontal margin to 5 and vertical to 7, so MARGIN:V
                // prints 7; c keeps its text and stays visible although it was also given the
                // blank image.
                Assert.Equal("\n\nhud/fpm.png 32 7 SPD 250 True\n", o);
                // the window laid them out: the image at its margins, the text below it
                var img = GUI.Drawn.Single(m => m.image != null && m.image.name == "hud/fpm.png").rect;
                // The image sits at its 5 px and 7 px margins and takes the 32 px width on both
                // sides.
                Assert.Equal(new[] { 5f, 7f, 32f, 32f }, new[] { img.x, img.y, img.width, img.height });
                // The text label starts at 39, the image's 7 px top plus its 32 px height.
                Assert.Equal(39f, At("SPD 250").rect.y);
                // an empty text hides its label; a string is no widget
                Assert.Equal("\nFalse\n", b.Run("PRINT ADDONS:BRATENO:HDAPPLY(LIST(LIST(), LIST(), LIST(), LIST(c, \"\")), \"\"). PRINT c:VISIBLE."));
                // A failure inside HDAPPLY is printed as a line starting with "error HDAPPLY:" and
                // the exception text, not raised into the script.
                Assert.Equal("error HDAPPLY: KOSSuffixUseException: Suffix 'IMAGE' not found on object String (set)\n",
                    b.Run("PRINT ADDONS:BRATENO:HDAPPLY(LIST(LIST(\"x\", \"y\"), LIST(), LIST(), LIST()), \"\")."));
            }
        }

        [Fact]
        public void HudWindowDrawsOneLabelPerSlotThenHandsBackToKos()
        {
            using (var b = new Booted())
            {
                b.Run("SET g TO GUI(400, 300). SET a TO g:ADDLABEL(\"\"). SET c TO g:ADDLABEL(\"\"). g:SHOW().");
                // HWREG registers the window with a place (100, 50), a blank image and a flag, and
                // two slots with offsets 0 and 40; HWMODE(2) hides the kOS window, HWDRAW prints
                // nothing, and HWSTATE then reports mode 2.
                string o = b.Run("PRINT ADDONS:BRATENO:HWREG(LIST(g, 100, 50, \"blank.png\", TRUE), LIST(LIST(a, 0), LIST(c, 40))). "
                    + "PRINT ADDONS:BRATENO:HWMODE(2). PRINT g:VISIBLE. "
                    + "PRINT ADDONS:BRATENO:HWDRAW(LIST(LIST(a, \"hud/fpm.png\"), LIST(a, 32), LIST(a, 10, 4, c, 3, 2), LIST(c, \"ALT 1200\"))). "
                    + "WAIT 1. PRINT ADDONS:BRATENO:HWSTATE.");
                // Five lines: two empty results, g:VISIBLE False under mode 2, HWDRAW's empty
                // line, then the state 2.
                Assert.Equal("\n\nFalse\n\n2\n", o);
                // the mod drew both slots at the window's place plus their offsets; kOS drew nothing
                Assert.Equal(2, GUI.Drawn.Count);
                var img = GUI.Drawn.Single(m => m.image != null).rect;
                // The image is drawn at 100 + 10 = 110 across and 50 + 0 (slot offset) + 4 = 54
                // down, taking the margins given in HWDRAW's third list.
                Assert.Equal(new[] { 110f, 54f, 32f }, new[] { img.x, img.y, img.width });
                // The text slot lands at 100 + 3 = 103 across and 50 + 40 + 2 = 92 down: window
                // place, slot offset, then margin.
                Assert.Equal(new[] { 103f, 92f }, new[] { At("ALT 1200").rect.x, At("ALT 1200").rect.y });
                // back to kOS: its labels get what the mod drew, its window shows and draws them
                Assert.Equal("\nTrue hud/fpm.png ALT 1200\n", b.Run("PRINT ADDONS:BRATENO:HWMODE(0). PRINT g:VISIBLE + \" \" + a:IMAGE + \" \" + c:TEXT. WAIT 1."));
                // Under kOS's own layout the window's 100 px place is no longer added, leaving
                // only the 3 px margin.
                Assert.Equal(3f, At("ALT 1200").rect.x);
                Assert.Equal("\nFalse\n", b.Run("PRINT ADDONS:BRATENO:HWSHOW(FALSE). PRINT g:VISIBLE."));
                // a label that is no slot fails the mod for good; HWCLOSE drops it
                Assert.StartsWith("error HWDRAW: Exception: a label that is not a registered slot\n-1\n",
                    b.Run("PRINT ADDONS:BRATENO:HWDRAW(LIST(LIST(g:ADDLABEL(\"\"), \"x\"), LIST(), LIST(), LIST())). PRINT ADDONS:BRATENO:HWSTATE."));
                // A failed mod reports state -1; after HWCLOSE the state is -2.
                Assert.Equal("\n-2\n", b.Run("PRINT ADDONS:BRATENO:HWCLOSE. PRINT ADDONS:BRATENO:HWSTATE."));
            }
        }

        [Fact]
        public void PainterDrawsTheGroupsLabelsAtItsPlaceholder()
        {
            using (var b = new Booted())
            {
                b.Run("SET g TO GUI(400, 300). SET t TO g:ADDLABEL(\"TITLE\"). SET page TO g:ADDVBOX. SET ph TO page:ADDVBOX:ADDLABEL(\"PH\"). "
                    + "SET sb TO page:ADDVBOX. SET s1 TO sb:ADDLABEL(\"ONE\"). SET s2 TO sb:ADDLABEL(\"TWO\"). g:SHOW().");
                // PAINTREG names a group, gives its placeholder label, a flag and the page box,
                // then slots as label/offset pairs; PAINTMODE 2 turns painting on and hides the
                // slots' own box.
                string o = b.Run("PRINT ADDONS:BRATENO:PAINTREG(\"main\", LIST(ph, 0, page), LIST(LIST(s1, 20), LIST(s2, 40))). "
                    + "PRINT ADDONS:BRATENO:PAINTMODE(\"main\", 2). PRINT ADDONS:BRATENO:PAINTSTATE(\"main\") + \" \" + sb:VISIBLE. WAIT 1.");
                Assert.Equal("\n\n2 False\n", o);
                // the slots' box is hidden; the postfix on the placeholder's DoGUI painted them from there
                var p = At("PH").rect;
                // The placeholder sits 16 px down, below the title label.
                Assert.Equal(16f, p.y);
                // Each slot keeps the placeholder's x and is drawn at the placeholder's y plus its
                // offset: 16 + 20 = 36 and 16 + 40 = 56.
                Assert.Equal(new[] { p.x, p.y + 20, p.x, p.y + 40 }, new[] { At("ONE").rect.x, At("ONE").rect.y, At("TWO").rect.x, At("TWO").rect.y });
                // Only modes 0 and 2 are accepted, and an unregistered name reports state -2.
                Assert.Equal("mode 1 is not 0 or 2\n-2\n", b.Run("PRINT ADDONS:BRATENO:PAINTMODE(\"main\", 1). PRINT ADDONS:BRATENO:PAINTSTATE(\"none\")."));
                // The title label lies outside the page box, so registration fails and nothing is
                // drawn for "bad".
                Assert.Equal("register bad: Exception: slot 0 is not inside the page box\n",
                    b.Run("PRINT ADDONS:BRATENO:PAINTREG(\"bad\", LIST(ph, 0, page), LIST(LIST(t, 20)))."));
                // off: kOS lays the slots out below the placeholder again
                b.Run("PRINT ADDONS:BRATENO:PAINTMODE(\"main\", 0). WAIT 1.");
                // With painting off, kOS stacks the labels in 16 px rows: placeholder at 16, ONE
                // at 32, TWO at 48.
                Assert.Equal(new[] { 32f, 48f }, new[] { At("ONE").rect.y, At("TWO").rect.y });
            }
        }

        [Fact]
        public void GuiScaleHoldsWhileAWindowDrawsAndNativeStaysOneToOne()
        {
            using (var b = new Booted())
            {
                b.Run("SET g TO GUI(400, 300). SET a TO g:ADDLABEL(\"SCALED\"). SET n TO g:ADDLABEL(\"NATIVE\"). g:SHOW().");
                // GUISCALE sets a scale for the window's drawing, and GUINATIVE marks one widget
                // to be drawn unscaled.
                string o = b.Run("PRINT ADDONS:BRATENO:GUISCALE(1.5). PRINT ADDONS:BRATENO:GUINATIVE(n). WAIT 1. PRINT ADDONS:BRATENO:GUISTATE.");
                Assert.StartsWith("\n\nscale 1.5, native ", o);
                // The scale shows as the matrix's m00 recorded with each drawn mark.
                Assert.Equal(1.5f, At("SCALED").matrix.m00);
                Assert.Equal(1f, At("NATIVE").matrix.m00);
                // Once the frame is over, GUI.matrix is back to identity, so the scale holds only
                // while the window draws.
                Assert.Equal(1f, GUI.matrix.m00);
                // A scale of 0 or less and a non-widget argument are both reported as printed
                // errors.
                Assert.Equal("error scale 0, want above 0\nerror not a widget: StringValue\n",
                    b.Run("PRINT ADDONS:BRATENO:GUISCALE(0). PRINT ADDONS:BRATENO:GUINATIVE(\"n\")."));
                b.Run("PRINT ADDONS:BRATENO:GUISCALE(1).");
            }
        }

        [Fact]
        public void CrosshairIsDrawnWhileOn()
        {
            using (var b = new Booted())
            {
                // EECROSS prints 0 when turned on.
                Assert.Equal("0\n", b.Run("PRINT ADDONS:BRATENO:EECROSS(1). WAIT 1."));
                // two bars a tenth of the screen wide, 2 px thick, crossing at its middle
                var bars = GUI.Drawn.Where(m => m.image == Texture2D.whiteTexture).Select(m => m.rect).ToList();
                Assert.Equal(2, bars.Count);
                // On a 1920 x 1080 screen the horizontal bar is 192 wide (a tenth of 1920),
                // starting at 960 - 96 = 864, and sits at 540 - 1 = 539 so its 2 px straddle the
                // middle.
                Assert.Equal(new[] { 864f, 539f, 192f, 2f }, new[] { bars[0].x, bars[0].y, bars[0].width, bars[0].height });
                // The vertical bar is also 192 long, a tenth of the width rather than of the
                // height; it runs from 540 - 96 = 444, at 960 - 1 = 959.
                Assert.Equal(new[] { 959f, 444f, 2f, 192f }, new[] { bars[1].x, bars[1].y, bars[1].width, bars[1].height });
                b.Run("PRINT ADDONS:BRATENO:EECROSS(0). WAIT 1.");
                Assert.DoesNotContain(GUI.Drawn, m => m.image == Texture2D.whiteTexture);
            }
        }

        [Fact]
        public void OpsOverlayWritesTheTextRowsKeysAndStep()
        {
            using (var b = new Booted())
            {
                // Template for one text row: an HBOX holding five empty labels, named row0, row1,
                // row2 through the {0} placeholder.
                string row = "SET rb TO g:ADDHBOX. SET row{0} TO LIST(rb:ADDLABEL(\"\"), rb:ADDLABEL(\"\"), rb:ADDLABEL(\"\"), rb:ADDLABEL(\"\"), rb:ADDLABEL(\"\")). ";
                // The window holds a title, three rows, a key grid of 18 VBOXes each with one
                // label, and a step box with its label.
                b.Run("SET g TO GUI(600, 400). SET title TO g:ADDLABEL(\"\"). " + string.Concat(Enumerable.Range(0, 3).Select(r => string.Format(row, r)))
                    + "SET kp TO g:ADDHBOX. SET boxes TO LIST(" + string.Join(", ", Enumerable.Repeat("kp:ADDVBOX", 18)) + "). "
                    + "SET cells TO LIST(" + string.Join(", ", Enumerable.Range(0, 18).Select(i => "boxes[" + i + "]:ADDLABEL(\"\")")) + "). "
                    + "SET stepbox TO g:ADDHBOX. SET stepl TO stepbox:ADDLABEL(\"\"). g:SHOW().");
                // O2SETUP takes the widgets by name; O2DRAW's "seg" entries are row, column, text
                // and colour key, where a key found in "c" ("g") wraps the text in that colour.
                string o = b.Run("PRINT ADDONS:BRATENO:O2SETUP(LEXICON(\"title\", title, \"stepbox\", stepbox, \"stepl\", stepl, \"last\", LEXICON(), "
                    + "\"nrows\", 3, \"rows\", LIST(row0, row1, row2), \"cells\", cells, \"boxes\", boxes, \"c\", LEXICON(\"g\", \"#00ff00\"))). "
                    + "PRINT ADDONS:BRATENO:O2DRAW(LEXICON(\"seg\", LIST(LIST(0, 2, \"ORBIT\", \"L\"), LIST(1, 0, \"HA\", \"L\"), LIST(1, 6, \"123\", \"g\"), LIST(2, 0, \"TIG\", \"L\"))), "
                    + "LEXICON(\"cur\", LEXICON(\"txt\", \"  12\", \"kind\", \"N\", \"row\", 2, \"col\", 5), \"typ\", TRUE, \"buf\", \"56\", \"title\", \"OMS 1 MNVR\", "
                    + "\"mode\", \"PAGE\", \"step\", \"x10\")). WAIT 1.");
                Assert.Equal("\n\n", o);
                // the rows laid at their columns, the typed value in the row's cell on the typing background
                Assert.Equal(new[] { "<b>OMS 1 MNVR</b>", "  ORBIT", "HA    <color=#00ff00>123</color>", "TIG\u00A0\u00A0", "  56", "x10" },
                    new[] { "title:TEXT", "row0[0]:TEXT", "row1[0]:TEXT", "row2[0]:TEXT", "row2[1]:TEXT", "stepl:TEXT" }.Select(e => b.Run("PRINT " + e + ".").TrimEnd('\n')));
                // Row texts are padded with spaces to each segment's column ("HA" plus four spaces
                // reaches column 6); row 2 stops at the cursor's column 5 with no-break spaces,
                // and the cursor's cell shows the typed "56" padded to the four characters of "
                // 12", on the cursor background, while row 1's second label stays hidden.
                Assert.Equal("o2_bg/cur.png True False\n", b.Run("PRINT row2[1]:STYLE:BG + \" \" + row2[1]:VISIBLE + \" \" + row1[1]:VISIBLE."));
                // the page's key grid: cell 0 "−", column 5 hidden; and the window drew the title
                Assert.Equal("− False True\n", b.Run("PRINT cells[0]:TEXT + \" \" + boxes[5]:VISIBLE + \" \" + boxes[4]:VISIBLE."));
                // The bold title is drawn at the top of the window.
                Assert.Equal(0f, At("<b>OMS 1 MNVR</b>").rect.y);
                // A state lexicon without "cur" fails with a printed error.
                Assert.Equal("error KOSException: the lexicon has no key \"cur\"\n", b.Run("PRINT ADDONS:BRATENO:O2DRAW(LEXICON(\"seg\", LIST()), LEXICON())."));
            }
        }

        [Fact]
        public void OrbitViewAndGroundTrackWriteTheirSlots()
        {
            using (var b = new Booted())
            {
                // Sixteen sprite slots, each a label followed by an image name, two numbers, a
                // flag and a number.
                b.Run("SET g TO GUI(400, 400). SET spr TO LIST(" + string.Join(", ", Enumerable.Repeat("LIST(g:ADDLABEL(\"\"), \"\", 0, 0, FALSE, 0)", 16)) + "). g:SHOW().");
                // O2VSETUP takes the slots, image sizes, the image folder, the centre (200, 200),
                // radius and counts; O2VIEW takes orbit elements and vectors, an empty lexicon and
                // body/time values, and prints how many slots it used.
                string o = b.Run("PRINT ADDONS:BRATENO:O2VSETUP(LEXICON(\"spr\", spr, \"wh\", LEXICON(\"dia\", LIST(10, 10)), \"dir\", \"o2/\", "
                    + "\"cx\", 200, \"cy\", 200, \"r\", 100, \"n\", 24, \"epx\", 90, \"altx\", 1)). "
                    + "PRINT ADDONS:BRATENO:O2VIEW(LEXICON(\"e\", 0.01, \"p\", 699930, \"ra\", 707000, \"rp\", 693000, \"argp\", 30, \"ta\", 45, \"n\", 0.0032, "
                    + "\"px\", V(1, 0, 0), \"qx\", V(0, 1, 0), \"e1\", V(1, 0, 0), \"e2\", V(0, 1, 0)), LEXICON(), LEXICON(\"rb\", 600000, \"dt\", 60, \"hi\", 0, \"t\", 100)). "
                    + "PRINT spr[0][0]:IMAGE + \" \" + spr[0][0]:STYLE:WIDTH + \" \" + spr[0][0]:STYLE:MARGIN:H + \" \" + spr[1][0]:STYLE:WIDTH + \" \" + spr[1][0]:STYLE:MARGIN:H. "
                    + "PRINT spr[13][0]:STYLE:ALIGN + \" \" + spr[13][0]:STYLE:RICHTEXT. WAIT 1.");
                // 14 slots: the body of 86 px (drawn as earth_80, 164 px) centred on (200, 200), the orbit's raster of 216 px
                Assert.Equal("\n14\no2/earth_80.png 164 118 216 92\nCENTER True\n", o);
                // The orbit raster is written as an image under logs/ and set as the second slot's
                // image.
                Assert.StartsWith("logs/o2ov_o_", b.Run("PRINT spr[1][0]:IMAGE."));
                Assert.Equal(216, GUI.Drawn.Single(m => m.image != null && m.image.name.StartsWith("logs/o2ov_o_")).image.width);
                // O2GLB takes drawn items (an "s" sprite and a "t" text with colour) and track
                // points, and prints the slots used: the earth sprite, the track raster, then the
                // KSC text.
                o = b.Run("PRINT ADDONS:BRATENO:O2GSETUP(LEXICON(\"spr\", spr, \"wh\", LEXICON(), \"dir\", \"o2/\")). "
                    + "PRINT ADDONS:BRATENO:O2GLB(LIST(LIST(\"s\", \"earth_80\", 200, 200), LIST(\"t\", \"KSC\", 150, 120, \"#ffffff\", 40)), "
                    + "LIST(LIST(-100, 0, 0), LIST(0, 10, 0), LIST(100, 0, 1)), LEXICON(\"hi\", 14, \"cx\", 200, \"cy\", 200)). "
                    + "PRINT spr[2][0]:TEXT + \" \" + spr[3][0]:IMAGE + \" \" + spr[3][4]. WAIT 1.");
                // the track's raster takes the slot after the first item; the slots after the last item are blanked
                Assert.Equal("\n3\n<color=#ffffff>KSC</color> o2/blank.png False\n", o);
                // The ground-track raster is 332 px wide.
                Assert.Equal(332, GUI.Drawn.Single(m => m.image != null && m.image.name.StartsWith("logs/o2ov_g_")).image.width);
                // With no items and no points, O2GLB prints -1.
                Assert.Equal("-1\n", b.Run("PRINT ADDONS:BRATENO:O2GLB(LIST(), LIST(), LEXICON())."));
            }
        }
    }
}
