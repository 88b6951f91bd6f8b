/*
 * Checks that the settings Save writes come back through ActionFactory.Create, and that ReadXml
 * copes with unknown and empty elements. All tests use one file from Path.GetTempFileName, made
 * anew for each test because xUnit builds a new class instance per test.
 */
using System;
using System.IO;
using System.Xml;
using Mivolix.Action;
using Mivolix.DocumentCapture.Action;
using Xunit;

namespace OneNoteAction.Tests
{
    public class ActionFactoryTests
    {
        private readonly string path = Path.GetTempFileName();

        /// <summary>
        /// Uses the factory's first type id, which the first test shows is its only one.
        /// </summary>
        private OneNoteActionImpl Load()
        {
            var factory = new ActionFactory();
            return (OneNoteActionImpl)factory.Create(factory.GetSupportedTypeId()[0], path);
        }

        [Fact]
        public void SavedActionIsLoadedBackWithItsToken()
        {
            var factory = new ActionFactory();
            // Assert.Single fails unless the factory reports exactly one type id.
            Guid typeId = Assert.Single(factory.GetSupportedTypeId());
            Assert.True(factory.IsSupportedType(typeId));
            // The title holds & and <, so the saved XML must escape them and read them back
            // unchanged.
            var action = new OneNoteActionImpl { Name = "Scans", Title = "Invoices & <receipts>", AccessToken = "EwB4A-Token/+=" };
            action.Save(path);

            var loaded = (OneNoteActionImpl)factory.Create(typeId, path);
            Assert.Equal(action.Name, loaded.Name);
            Assert.Equal(action.Id, loaded.Id);
            Assert.Equal(action.Title, loaded.Title);
            Assert.Equal("EwB4A-Token/+=", loaded.AccessToken);
            // The token's text must not appear as written in the saved file; how it is stored
            // instead is not fixed here.
            Assert.DoesNotContain("EwB4A", File.ReadAllText(path));
            // A type id the factory does not support gives null, not an exception.
            Assert.Null(factory.Create(Guid.NewGuid(), path));
        }

        [Fact]
        public void LoggedOutActionIsLoadedBackWithAnEmptyToken()
        {
            var action = new OneNoteActionImpl { AccessToken = "EwB4A-Token" };
            action.Logout();
            action.Save(path);

            Assert.Equal(string.Empty, Load().AccessToken);
        }

        [Fact]
        public void UnknownElementIsSkippedAndTheNextOnesAreRead()
        {
            // Extra holds its own Name, so it must be skipped whole; otherwise Name would become
            // inner or Title would be missed.
            File.WriteAllText(path, "<OneNoteAction><Name>Scans</Name><Extra><Name>inner</Name></Extra><Title>Receipts</Title></OneNoteAction>");

            var loaded = Load();
            Assert.Equal("Scans", loaded.Name);
            Assert.Equal("Receipts", loaded.Title);
        }

        [Fact]
        public void ActionWithoutElementsEndsAtItsOwnEndTag()
        {
            // An empty pair of tags, a self-closing element and one with a Name in a row: each
            // ReadXml must leave the reader where the next can start, or the third would not find
            // Scans.
            using (var reader = XmlReader.Create(new StringReader("<Actions><OneNoteAction></OneNoteAction><OneNoteAction /><OneNoteAction><Name>Scans</Name></OneNoteAction></Actions>")))
            {
                reader.ReadToDescendant("OneNoteAction");
                new OneNoteActionImpl().ReadXml(reader);
                new OneNoteActionImpl().ReadXml(reader);
                var third = new OneNoteActionImpl();
                third.ReadXml(reader);

                Assert.Equal("Scans", third.Name);
                // After the third read the reader rests on that action's own end tag, not beyond
                // it.
                Assert.Equal(XmlNodeType.EndElement, reader.NodeType);
            }
        }
    }
}
