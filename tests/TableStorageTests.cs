/*
 * Checks the table helper's partition operations: typed reads with Get, untyped reads with GetAll,
 * and Delete removing a whole partition while leaving others alone.
 */
using System.Linq;
using Microsoft.WindowsAzure.Storage.Table;
using Xunit;

namespace Garverio.Azure.Tests
{
    /// <summary>
    /// Table storage against Azurite.
    /// </summary>
    public class TableStorageTests
    {
        public class Item : TableEntity
        {
            /// <summary>
            /// The table client needs a parameterless constructor to build Item when materialising
            /// typed results.
            /// </summary>
            public Item()
            {
            }

            public Item(string partitionKey, string rowKey, string colour) : base(partitionKey, rowKey)
            {
                Colour = colour;
            }

            public string Colour { get; set; }
        }

        [Fact]
        public void GetGetAllAndDeleteWorkOnOnePartition()
        {
            var table = new CloudStorage.TableStorage(CloudStorage.GenerateConnectionString(), StorageTests.NewName());
            table.Insert(new Item("p1", "a", "red"));
            table.Insert(new Item("p1", "b", "blue"));
            table.Insert(new Item("p2", "c", "green"));

            // Within a partition rows come back ordered by row key, so "a" (red) is listed before
            // "b" (blue).
            Assert.Equal(new[] { "red", "blue" }, table.Get<Item>("p1").Select(i => i.Colour));
            Assert.Equal(new[] { "red", "blue" }, table.GetAll("p1").Select(e => e.Properties["Colour"].StringValue));
            table.Delete("p1");
            Assert.Empty(table.GetAll("p1"));
            // Deleting p1 left the p2 entity in place.
            Assert.Equal("green", Assert.Single(table.Get<Item>("p2")).Colour);
        }
    }
}
