/*
 * Builds a three-column table with a title, a header and two data rows, turns it into a block and
 * checks its text positions, header MText and grid lines. It then places two such tables in one
 * block. Table supplies the fixture, and Name turns the returned block record id into the name
 * that Cad.Objects reads.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using SydeTiaTable;
using Xunit;

namespace Quavavan.Tests
{
    public class TableTests
    {
        // columns 10, 20, 20; a title merged over all three, a header row, two data rows, the second merging its first two cells
        static GTable Table(Database db)
        {
            // Border lines take colour 2 and inner grid lines colour 3, which the line checks
            // below tell apart.
            var table = new GTable { Settings = new GSettings(db) { BlockName = "T", ShowTitleRow = true, ShowHeaderRow = true, HeaderOnTop = true, BorderLineColor = 2, DataLineColor = 3 } };
            table.Columns.Add(new GColumn(10, TextHorizontalMode.TextLeft));
            table.Columns.Add(new GColumn(20, TextHorizontalMode.TextMid));
            table.Columns.Add(new GColumn(20, TextHorizontalMode.TextMid));
            // GCell(true) marks a cell merged into the one on its left, as the title and the
            // second data row use.
            GRow Row(double height, params GCell[] cells) { var r = new GRow(height); r.Cells.AddRange(cells); return r; }
            table.TitleRow = Row(2, new GCell("Title"), new GCell(true), new GCell(true));
            table.HeaderRow = Row(2, new GCell("Port"), new GCell("Device"), new GCell("Device"));
            table.HeaderRow.IsMText = true;
            table.DataRows.Add(Row(1.5, new GCell("P1"), new GCell("SW"), new GCell("-")));
            table.DataRows.Add(Row(1.5, new GCell("P2"), new GCell(true), new GCell("SW")));
            return table;
        }

        static string Name(ObjectId id) => ((BlockTableRecord)id.GetObject(OpenMode.ForRead)).Name;

        [Fact]
        public void A_table_block_draws_merged_cells_once_without_lines_between_them()
        {
            using (var cad = new Cad())
            {
                var objects = Cad.Objects(cad.Db, Name(Table(cad.Db).CreateBtr(cad.Db)));
                var texts = objects.OfType<DBText>().Select(t => $"{t.TextString} {t.AlignmentPoint.X} {t.AlignmentPoint.Y}");
                // Title centres on the full 50 width at x 25 and mid title row at y -1. P2 spans
                // columns 0 to 30, so it sits at 15. Data rows sit at -4.75 and -6.25, the middles
                // of -4..-5.5 and -5.5..-7.
                Assert.Equal(new[] { "- 40 -4.75", "P1 0.001 -4.75", "P2 15 -6.25", "SW 20 -4.75", "SW 40 -6.25", "Title 25 -1" }, texts.OrderBy(t => t, StringComparer.Ordinal));
                // Only the three header cells are MText, since IsMText is set on that row alone.
                Assert.Equal(3, objects.OfType<MText>().Count());
                Assert.All(objects.OfType<MText>(), m => Assert.True(m.GeometricExtents.MinPoint.X >= 0, m.Contents + " leaves the table"));

                var lines = objects.OfType<Line>().ToList();
                var across = lines.Where(l => l.StartPoint.Y == l.EndPoint.Y).Select(l => $"{l.StartPoint.Y} {l.Length} {l.ColorIndex}");
                // Lines at 0, -2, -4, -5.5 and -7 follow row heights 2, 2, 1.5 and 1.5. Only the
                // line between the data rows takes colour 3.
                Assert.Equal(new[] { "0 50 2", "-2 50 2", "-4 50 2", "-5.5 50 3", "-7 50 2" }, across.OrderByDescending(a => double.Parse(a.Split(' ')[0])));
                var down = lines.Where(l => l.StartPoint.X == l.EndPoint.X).Select(l => $"{l.StartPoint.X} {l.StartPoint.Y}..{l.EndPoint.Y} {l.ColorIndex}");
                // No inner line crosses the merged title, and x 10 stops at -5.5 because P2 covers
                // the first two columns below it. The outer edges run full height in colour 2.
                Assert.Equal(new[] { "0 0..-7 2", "10 -2..-4 3", "10 -4..-5.5 3", "30 -2..-4 3", "30 -4..-5.5 3", "30 -5.5..-7 3", "50 0..-7 2" },
                    down.OrderBy(d => d, StringComparer.Ordinal));
            }
        }

        [Theory]
        [InlineData(true, 50 + 50 / 3.0, 0)]
        [InlineData(false, 0, -7 - 50 / 3.0)]
        public void Tables_go_into_one_block_side_by_side_or_one_below_the_other(bool vertical, double x, double y)
        {
            using (var cad = new Cad())
            {
                var tables = new GTables();
                tables.Tables.Add(Table(cad.Db));
                tables.Tables.Add(Table(cad.Db));
                tables.Create(cad.Db, vertical);
                var titles = Cad.Objects(cad.Db, Name(tables.BlockTableRecord)).OfType<DBText>().Where(t => t.TextString == "Title").ToList();
                Assert.Equal(2, titles.Count);
                Assert.Equal(x + 25, titles[1].AlignmentPoint.X, 6);
                Assert.Equal(y - 1, titles[1].AlignmentPoint.Y, 6);
            }
        }
    }
}
