/*
 * Unit tests for the converter that drops objects of one type and for the reader that stamps dates
 * as UTC. Animal, Dog, Puppy and Kennel form a three-level hierarchy plus a container, so the
 * tests can tell direct subclasses of Animal from deeper ones.
 */
using System;
using System.IO;
using Evvotor.AspNetCore.Converters;
using Evvotor.AspNetCore.Readers;
using Newtonsoft.Json;
using Xunit;

namespace Evvotor.AspNetCore.Tests {
    public class Animal {
        public string Name { get; set; }
    }

    public class Dog : Animal { }

    public class Puppy : Dog { }

    public class Kennel {
        public Dog Dog { get; set; }
        public string Owner { get; set; }
    }

    public class JsonTests {
        [Fact]
        public void SkipConverterDropsOnlyDirectSubclassesOfT() {
            // Dog derives directly from Animal and is dropped from the array and nulled inside
            // Kennel, both when writing and when reading; Puppy and Animal itself survive.
            var converter = new JsonSkipParametersConverter<Animal>();
            var animals = new Animal[] { new Dog { Name = "dog" }, new Puppy { Name = "puppy" }, new Animal { Name = "animal" } };
            Assert.Equal("[{\"Name\":\"puppy\"},{\"Name\":\"animal\"}]", JsonConvert.SerializeObject(animals, converter));
            var kennel = new Kennel { Dog = new Dog { Name = "dog" }, Owner = "ann" };
            Assert.Equal("{\"Dog\":null,\"Owner\":\"ann\"}", JsonConvert.SerializeObject(kennel, converter));
            kennel = JsonConvert.DeserializeObject<Kennel>("{\"Dog\":{\"Name\":\"dog\"},\"Owner\":\"ann\"}", converter);
            Assert.Null(kennel.Dog);
            Assert.Equal("ann", kennel.Owner);
        }

        [Fact]
        public void UtcReaderStampsUtcAndRaisesDatesBefore1970WhenAsked() {
            DateTime Read(bool adjustToUnixEpoch) {
                // The second constructor argument switches on raising dates before 1970 to the
                // Unix epoch.
                var reader = new JsonUtcTextReader(new StringReader("\"1960-05-01T10:00:00\""), adjustToUnixEpoch);
                reader.Read();
                return (DateTime)reader.Value;
            }
            // Without adjustment the 1960 wall-clock time is kept as read, but its Kind becomes
            // Utc.
            var date = Read(false);
            Assert.Equal(new DateTime(1960, 5, 1, 10, 0, 0), date);
            Assert.Equal(DateTimeKind.Utc, date.Kind);
            var raised = Read(true);
            Assert.Equal(DateTime.UnixEpoch, raised);
            Assert.Equal(DateTimeKind.Utc, raised.Kind);
        }
    }
}
