/*
 * Checks FrameMatcher<byte> with a four-element pattern. The first element is 0xFE and the second
 * is 0x01 or 0x02. The third is a two-argument MultiRange that the tests hit with 0x11, 0x12 and
 * 0x1A and miss with 0x20. The last is 0xFD. The tests show that a partial match survives across
 * calls, that consumed stops at the frame's end, and that a mismatch restarts the pattern.
 */
using System;
using Xunit;

namespace FHR.Tests
{
    public class FrameMatcherTests
    {
        private static FrameMatcher<byte> Matcher(Action<byte[]> matched)
        {
            MultiRange<byte>[] pattern = new MultiRange<byte>[] { new MultiRange<byte>(0xFE), new MultiRange<byte>(new byte[] { 0x01, 0x02 }), new MultiRange<byte>(0x10, 0x1F), new MultiRange<byte>(0xFD) };
            // The callback copies the frame, so the test holds its own array rather than the one
            // the matcher passed in.
            return new FrameMatcher<byte>(pattern, new FrameMatcher<byte>.FrameMatcherCallback(frame => matched((byte[])frame.Clone())));
        }

        [Fact]
        public void FrameSplitOverTwoCallsMatchesAndCountsWhatItConsumed()
        {
            byte[] frame = null;
            FrameMatcher<byte> matcher = Matcher(f => frame = f);
            int consumed;
            // Both bytes are a valid prefix. They are consumed and kept as a partial match, with
            // no frame yet.
            Assert.False(matcher.Match(new byte[] { 0xFE, 0x02 }, out consumed));
            Assert.Equal(2, consumed);
            Assert.Null(frame);
            // The partial match continues from the previous call. Only 0x1A and 0xFD are consumed,
            // leaving 0x55 and 0x66 for a later call.
            Assert.True(matcher.Match(new byte[] { 0x1A, 0xFD, 0x55, 0x66 }, out consumed));
            Assert.Equal(2, consumed);
            Assert.Equal(new byte[] { 0xFE, 0x02, 0x1A, 0xFD }, frame);
        }

        [Fact]
        public void MismatchRestartsThePattern()
        {
            byte[] frame = null;
            FrameMatcher<byte> matcher = Matcher(f => frame = f);
            int consumed;
            // 0x20 fails the third element, so matching restarts and finds the frame in bytes 3 to
            // 6. consumed counts all 7 bytes.
            Assert.True(matcher.Match(new byte[] { 0xFE, 0x01, 0x20, 0xFE, 0x01, 0x11, 0xFD }, out consumed));
            Assert.Equal(7, consumed);
            Assert.Equal(new byte[] { 0xFE, 0x01, 0x11, 0xFD }, frame);
            // 0x03 is in neither set of the second element, so no frame is found.
            Assert.False(Matcher(f => frame = f).Match(new byte[] { 0xFE, 0x03, 0x11, 0xFD }, out consumed));
            // The sample that breaks a partial match can itself start the next frame.
            Assert.True(Matcher(f => frame = f).Match(new byte[] { 0xFE, 0x01, 0xFE, 0x02, 0x12, 0xFD }, out consumed));
            Assert.Equal(new byte[] { 0xFE, 0x02, 0x12, 0xFD }, frame);
        }
    }
}
