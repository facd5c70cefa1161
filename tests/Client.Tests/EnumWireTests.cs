/*
 * Checks, for each pair of a client enum and its server counterpart, that every member name
 * defined on both sides maps to the same integer, so a value sent as a number is read back as the
 * same name. Names that only one side defines are dropped by the intersection and never fail the
 * test.
 */
using System;
using System.Linq;
using Xunit;
using ClientModels = CalneVo.Interview.Data.Entities.Client.Portable.Models;
using Server = CalneVo.Interview.Data.Entities.Service.Net45.Models;

namespace Client.Tests
{
    /// <summary>Enum values travel as numbers: a name both sides define must stand for the same number.</summary>
    public class EnumWireTests
    {
        [Theory]
        [InlineData(typeof(ClientModels.RecordingStatus), typeof(Server.RecordingStatus))]
        [InlineData(typeof(ClientModels.RecordingType), typeof(Server.RecordingType))]
        [InlineData(typeof(ClientModels.ExportMediaType), typeof(Server.ExportMediaType))]
        [InlineData(typeof(ClientModels.ExportStatus), typeof(Server.ExportStatus))]
        [InlineData(typeof(ClientModels.ExportFileType), typeof(Server.ExportFileType))]
        [InlineData(typeof(ClientModels.MediaFileType), typeof(Server.MediaFileType))]
        [InlineData(typeof(ClientModels.IntegrationMode), typeof(Server.IntegrationMode))]
        public void NamesOnBothSides_HaveTheSameNumber(Type client, Type server)
        {
            // Both values are converted to Int32 before comparing, so enums with different
            // underlying types still compare by numeric value; each name is parsed separately
            // against each type.
            var differing = Enum.GetNames(client).Intersect(Enum.GetNames(server))
                .Where(n => Convert.ToInt32(Enum.Parse(client, n)) != Convert.ToInt32(Enum.Parse(server, n)));
            // When this fails, the output lists the names whose numbers differ.
            Assert.Empty(differing);
        }
    }
}
