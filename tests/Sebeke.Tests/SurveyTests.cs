/*
 * Checks three areas with small hand-worked cases. First, heights read from a triangulated terrain
 * built by TerrainSurface.FromPoints, including holes and breakline recovery. Second, the
 * segment-distance, crossing and point-in-ring helpers, plus interpolation on a single
 * SurveyTriangle. Third, LeaseVerifier refusing a signed lease whose key or device doesn't match.
 * The terrain test reuses one four-point diamond to show that recovering a breakline reroutes its
 * diagonal and that a failed recovery leaves the faces untouched. The lease test builds its
 * envelope by hand from a base64 payload and an RSA signature.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using RenbeRo.Licensing;
using Sebeke;
using Xunit;

namespace Sebeke.Tests
{
    // Arazi yüzeyi, ölçü geometrisi ve lisans izni doğrulaması.
    public class SurveyTests
    {
        /// <summary>
        /// z defaults to 0, so plan-only cases pass just x and y.
        /// </summary>
        static SurveyPoint P(double x, double y, double z = 0) { return new SurveyPoint(x, y, z); }

        [Fact]
        public void TerrainHeightFollowsBreakline()
        {
            // The corners lie on the plane z = 10 + x, so (2.5, 7) gives 12.5 whichever diagonal
            // the triangulation takes.
            var plane = TerrainSurface.FromPoints(new List<SurveyPoint> { P(0, 0, 10), P(10, 0, 20), P(0, 10, 10), P(10, 10, 20) }, 100);
            double z;
            Assert.True(plane.Height(2.5, 7, out z)); Assert.Equal(12.5, z, 9);
            // (20, 20) lies outside all four points, so no height is found.
            Assert.False(plane.Height(20, 20, out z));
            plane.Holes.Add(new List<SurveyPoint> { P(1, 1), P(4, 1), P(4, 4), P(1, 4) });
            // (2,2) lies on the plane but inside the hole ring, so it gets no height.
            Assert.False(plane.Height(2, 2, out z));
            // Delaunay kısa köşegeni (10,-2)-(10,2) seçer: (10,0) kotu (0+10)/2 = 5; (0,0)-(20,0) kırık çizgisiyle 0.
            var s = TerrainSurface.FromPoints(new List<SurveyPoint> { P(0, 0), P(10, -2), P(20, 0), P(10, 2, 10) }, 100);
            Assert.True(s.Height(10, 0, out z)); Assert.Equal(5, z, 9);
            // Forcing the edge (0,0)-(20,0) replaces the short diagonal, so (10,0) now sits on an
            // edge whose ends both have z 0.
            s.RecoverBreakline(new List<SurveyPoint> { P(0, 0), P(20, 0) });
            Assert.True(s.Height(10, 0, out z)); Assert.Equal(0, z, 9);
            // The old diagonal now crosses the breakline just inserted, so recovering it throws.
            Assert.Contains("kesişiyor", Assert.Throws<InvalidOperationException>(() => s.RecoverBreakline(new List<SurveyPoint> { P(10, -2), P(10, 2, 10) })).Message);
            // A breakline that fails after its first segment leaves the surface as it was.
            var t = TerrainSurface.FromPoints(new List<SurveyPoint> { P(0, 0), P(10, -2), P(20, 0), P(10, 2, 10) }, 100);
            var faces = new List<SurveyTriangle>(t.Faces);
            // The first segment alone would succeed; the second, which ends at (30,30) beyond
            // every surface point, makes the call throw.
            Assert.Throws<InvalidOperationException>(() => t.RecoverBreakline(new List<SurveyPoint> { P(0, 0), P(20, 0), P(30, 30) }));
            // Assert.Equal on the lists compares the triangles element by element and in order.
            Assert.Equal(faces, t.Faces);
            // The height is still 5, so the first segment's edge change did not survive the
            // failure.
            Assert.True(t.Height(10, 0, out z)); Assert.Equal(5, z, 9);
            // Two points at (0,0) with z 0 and 1 make FromPoints throw instead of keeping one of
            // them.
            Assert.Contains("çelişkili", Assert.Throws<InvalidOperationException>(() => TerrainSurface.FromPoints(new List<SurveyPoint> { P(0, 0), P(1, 0), P(0, 1), P(0, 0, 1) }, 100)).Message);
        }

        [Fact]
        public void SurveyGeometryMeasures()
        {
            double t, u;
            // The nearest points are (5,0) at t = 5/10 = .5 and the start (5,3) at u = 0, which
            // are 3 apart.
            Assert.Equal(3, SurveyGeometry.SegmentDistance(P(0, 0), P(10, 0), P(5, 3), P(5, 10), out t, out u), 9);
            Assert.Equal(.5, t, 9); Assert.Equal(0, u, 9);
            // The segments meet at (4,0): t = 4/10 = .4, and u = 1/4 = .25 because the second
            // segment rises 4 from y = -1.
            Assert.True(SurveyGeometry.Crossing(P(0, 0), P(10, 0), P(4, -1), P(4, 3), out t, out u)); Assert.Equal(.4, t, 9); Assert.Equal(.25, u, 9);
            var ring = new List<SurveyPoint> { P(0, 0), P(10, 0), P(10, 10), P(0, 10) };
            // A point on the edge x = 10 counts as inside.
            Assert.True(SurveyGeometry.Inside(ring, 5, 5)); Assert.True(SurveyGeometry.Inside(ring, 10, 5)); Assert.False(SurveyGeometry.Inside(ring, 15, 5));
            var tri = new SurveyTriangle(P(0, 0, 0), P(4, 0, 4), P(0, 3, 6));
            // 5 matches the plan length of the longest side, (4,0)-(0,3): √(16+9) = 5.
            Assert.Equal(5, tri.Span, 9);
            double z;
            // The corners fit z = x + 2y, so (1,1) gives 3.
            Assert.True(tri.Height(1, 1, out z)); Assert.Equal(3, z, 9);
            // At (4,3), x/4 + y/3 = 2 > 1, so the point lies outside the triangle.
            Assert.False(tri.Height(4, 3, out z));
            // Collinear corners form a degenerate triangle, which gives no height.
            Assert.False(new SurveyTriangle(P(0, 0), P(1, 1), P(2, 2)).Height(1, 1, out z));
        }

        [Fact]
        public void LeaseSignedByForeignKeyIsRefused()
        {
            // Seconds since the Unix epoch; the lease below runs from now for 3600 seconds.
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var payload = Encoding.UTF8.GetBytes("{\"Version\":1,\"Product\":\"RenbeRo\",\"DeviceId\":\"D\",\"Fingerprint\":\"F\",\"KeyHash\":\"K\",\"Status\":\"active\",\"IssuedAt\":" + now + ",\"ExpiresAt\":" + (now + 3600) + "}");
            using (var foreign = new RSACryptoServiceProvider(2048))
            {
                // The signature covers exactly the payload bytes, with RSA over SHA-256, and both
                // are base64 inside the JSON envelope.
                string envelope = "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(foreign.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) + "\"}";
                // Reads the private static Xml field of Sebeke.LicensePublicKey by reflection, so
                // verification uses the key shipped in the product assembly.
                string product = (string)typeof(LeaseVerifier).Assembly.GetType("Sebeke.LicensePublicKey").GetField("Xml", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
                Assert.Contains("imzası geçersiz", Assert.Throws<CryptographicException>(() => LeaseVerifier.Verify(envelope, product, "D", "F", "K", DateTime.UtcNow, true)).Message);
                // Aynı zarf imzalayanın kendi anahtarıyla okunur; başka cihaz için reddedilir.
                Assert.Equal("active", LeaseVerifier.Verify(envelope, foreign.ToXmlString(false), "D", "F", "K", DateTime.UtcNow, true).Status);
                // The signature is valid here, but device id "E" differs from the payload's "D",
                // so the lease is refused.
                Assert.Contains("ait değil", Assert.Throws<CryptographicException>(() => LeaseVerifier.Verify(envelope, foreign.ToXmlString(false), "E", "F", "K", DateTime.UtcNow, true)).Message);
            }
        }
    }
}
