/*
 * Checks LocationDecoder on reports built by TestRadio: a triggered report yields point, time,
 * speed and request id, a report without its time element takes the current time, request ids use
 * all four bytes, a rejected request gives its result code and no point, and the one-argument
 * constructor reads the radio id from the report itself. Some tests edit a built report by cutting
 * or inserting bytes and move byte 1 by the same count.
 */
using System;
using NorviLin;
using NUnit.Framework;

namespace GatewayTests
{
    public class LocationDecoderTests
    {
        /// <summary>
        /// Fixed and in UTC so the decoded location_time can be compared exactly.
        /// </summary>
        static readonly DateTime Time = new DateTime(2026, 3, 4, 17, 45, 31, DateTimeKind.Utc);

        [Test]
        public void TriggeredReportGivesPointTimeAndSpeed()
        {
            byte[] report = TestRadio.Report(0x0D, new byte[] { 0, 0, 0, 0xEE }, Time, 44.4268, -26.1025, 10);
            LocationDecoder d = new LocationDecoder("1234", report, false);

            Assert.That(d.result, Is.EqualTo(0));
            Assert.That(d.cell.triggered, Is.True);
            Assert.That(double.Parse(d.cell.lat), Is.EqualTo(44.4268).Within(1e-6));
            Assert.That(double.Parse(d.cell.lng), Is.EqualTo(-26.1025).Within(1e-6));
            Assert.That(d.cell.location_time, Is.EqualTo(Time));
            // The speed argument 10 comes back as "36", a factor of 3.6; the started-gateway test
            // sees 20 stored as 72.
            Assert.That(d.cell.spd, Is.EqualTo("36"));
            // seqID comes from the four request id bytes, here only the last one, 0xEE, is set.
            Assert.That(d.cell.seqID, Is.EqualTo(0xEE));
        }

        /// <summary>The report without its time element (0x34 and five bytes).</summary>
        static byte[] WithoutTime(byte[] report)
        {
            // Searching from index 4 keeps a 0x34 among the first four bytes from being taken as
            // the element.
            int at = Array.IndexOf(report, (byte)0x34, 4);
            byte[] rest = new byte[report.Length - 6];
            Array.Copy(report, rest, at);
            Array.Copy(report, at + 6, rest, at, rest.Length - at);
            // Byte 1 drops by the six bytes removed, just as the other tests raise it by the bytes
            // they insert.
            rest[1] -= 6;
            return rest;
        }

        [Test]
        public void ReportWithoutTimeIsTakenAsNowAndSuccessTokenIsNoError()
        {
            byte[] report = WithoutTime(TestRadio.Report(0x0D, new byte[] { 0, 0, 0, 0xEE }, Time, 44.4268, 26.1025, 10));
            // The success token (0x38) before the point.
            byte[] withSuccess = new byte[report.Length + 1];
            // The token goes just before the first 0x51 after the first four bytes, and everything
            // from there moves one place on.
            int point = Array.IndexOf(report, (byte)0x51, 4);
            Array.Copy(report, withSuccess, point);
            withSuccess[point] = 0x38;
            Array.Copy(report, point, withSuccess, point + 1, report.Length - point);
            withSuccess[1] += 1;
            LocationDecoder d = new LocationDecoder("1234", withSuccess, false);

            Assert.That(d.result, Is.EqualTo(0));
            Assert.That(double.Parse(d.cell.lat), Is.EqualTo(44.4268).Within(1e-6));
            // With no time in the report, the current UTC time is expected, hence the one-minute
            // tolerance.
            Assert.That(d.cell.location_time, Is.EqualTo(DateTime.UtcNow).Within(TimeSpan.FromMinutes(1)));
        }

        [Test]
        public void RequestIdsAreReadByteByByte()
        {
            // A poll numbered past 255 must still match its request (300 = 0x012C).
            byte[] answer = TestRadio.Report(0x07, new byte[] { 0, 0, 1, 0x2C }, Time, 1, 1, 0);
            // Bytes 0, 0, 1, 0x2C give 1 × 256 + 44 = 300.
            Assert.That(new LocationDecoder("1234", answer, false).cell.seqID, Is.EqualTo(300));
            // Bytes 0, 1, 0, 0 give 1 × 65536, so the second byte counts as well.
            Assert.That(new LocationDecoder("1234", TestRadio.Answer(new byte[] { 0, 1, 0, 0 }, 0), false).cell.seqID, Is.EqualTo(65536));
        }

        [Test]
        public void RejectedRequestGivesItsResultCode()
        {
            LocationDecoder d = new LocationDecoder("1234", TestRadio.Answer(new byte[] { 0, 0, 0, 0xEE }, 11), false);
            // Result 11 comes back as PROTOCOL_ELEMENT_NOT_SUPPORTED; no point is decoded, so lat
            // stays null.
            Assert.That(d.result, Is.EqualTo((byte)Result_Codes_ENUM.PROTOCOL_ELEMENT_NOT_SUPPORTED));
            Assert.That(d.cell.isCSBK, Is.False);
            Assert.That(d.cell.lat, Is.Null);
        }

        [Test]
        public void ConnectPlusReportNamesItsRadio()
        {
            byte[] report = TestRadio.Report(0x0D, new byte[] { 0, 0, 0, 1 }, Time, 10, 20, 5);
            byte[] withId = new byte[report.Length + 5];
            Array.Copy(report, withId, report.Length);
            // Appended after the report: 0x26, then 0, 0, 0x04, 0xD2, and 0x04D2 is 1234, the
            // RadioID expected below.
            Array.Copy(new byte[] { 0x26, 0, 0, 0x04, 0xD2 }, 0, withId, report.Length, 5);
            withId[1] += 5;
            // This constructor is given no radio id, so RadioID has to come from the bytes.
            LocationDecoder d = new LocationDecoder(withId);

            Assert.That(d.RadioID, Is.EqualTo("1234"));
            Assert.That(double.Parse(d.cell.lng), Is.EqualTo(20).Within(1e-6));
            Assert.That(d.cell.location_time, Is.EqualTo(Time));

            // The radio id element still decodes after the time element is cut from before it.
            Assert.That(new LocationDecoder(WithoutTime(withId)).cell.location_time, Is.EqualTo(DateTime.UtcNow).Within(TimeSpan.FromMinutes(1)));
        }
    }
}
