/*
 * Converts between latitude, longitude and altitude and a local metric frame centred on an origin.
 * The conversions use latitude-dependent metres-per-degree series from FindMetersPerLat and
 * FindMetersPerLong. The class also gives the great-circle distance and the initial bearing
 * between two coordinates. The local frame treats the Earth as flat around the origin, so x grows
 * east, z grows north and y is the altitude difference.
 */
using System;
using UnityEngine;

namespace ModestTree.Mellevo
{

    public static class GpsHelper
    {
        /// <summary>
        /// Coefficients of the cosine series in FindMetersPerLat; p1 to p3 feed FindMetersPerLong.
        /// </summary>
        private const float m1 = 111132.92f;
        private const float m2 = -559.82f;
        private const float m3 = 1.175f;
        private const float m4 = -0.0023f;

        private const float p1 = 111412.84f;
        private const float p2 = -93.5f;
        private const float p3 = 0.118f;

        private const double Deg2Rad = 0.017453292519943295;
        private const double Rad2Deg = 57.29577951308232;

        public static Vector3 GpstoUcs(double originLat, double originLong, double originAlt, double destLat,
            double destLong, double destAlt)
        {
            var metersPerLat = FindMetersPerLat(originLat);
            var metersPerLong = FindMetersPerLong(originLat);
            // Both scales are taken at the origin's latitude only. At latitude 0, metersPerLat is
            // about 110574 and metersPerLong about 111319, so a 0.001 degree step north gives a z
            // of about 110.6.
            var dz = metersPerLat * (destLat - originLat);
            var dx = metersPerLong * (destLong - originLong);
            var dy = destAlt - originAlt;

            return new Vector3((float) dx, (float) dy, (float) dz);
        }

        public static Vector2 UcstoGps(double originLat, double originLong, Vector3 position)
        {
            var metersPerLat = FindMetersPerLat(originLat);
            var metersPerLong = FindMetersPerLong(originLat);
            // Inverse of GpstoUcs for the horizontal axes. The y of position is ignored, and the
            // result packs latitude into x and longitude into y.
            var destLat = originLat + position.z / metersPerLat;
            var destLong = originLong + position.x / metersPerLong;

            return new Vector2((float) destLat, (float) destLong);
        }

        public static double Haversine(double originLat, double originLong, double destLat, double destLong)
        {

            // Mean Earth radius in metres, so the result is in metres.
            var R = 6371000d;

            var phi1 = originLat*Deg2Rad;
            var phi2 = destLat*Deg2Rad;
            var deltaPhi = (destLat - originLat)*Deg2Rad;
            var deltaLamda = (destLong - originLong)*Deg2Rad;

            var a = Math.Sin(deltaPhi/2)*Math.Sin(deltaPhi/2) + Math.Cos(phi1)*Math.Cos(phi2)*Math.Sin(deltaLamda/2)*Math.Sin(deltaLamda/2);
            var c = 2*Math.Asin(Math.Sqrt(a));

            return R*c;
        }

        public static double Bearing(double originLat, double originLong, double destLat, double destLong)
        {
            var y = Math.Cos(destLat*Deg2Rad)*Math.Sin((destLong - originLong)*Deg2Rad);
            var x = Math.Cos(originLat*Deg2Rad)*Math.Sin(destLat*Deg2Rad) - Math.Sin(originLat*Deg2Rad)*Math.Cos(destLat*Deg2Rad)*Math.Cos((destLong - originLong) * Deg2Rad);

            // Result is in degrees from -180 to 180, with 0 toward north and 90 toward east.
            return Math.Atan2(y, x)*Rad2Deg;
        }


        static double FindMetersPerLat(double lat)
        {
            lat = lat*Deg2Rad;

            return m1 + (m2*Math.Cos(2*lat)) +
                (m3*Math.Cos(4*lat)) + (m4*Math.Cos(6*lat));
        }

        static double FindMetersPerLong(double lat)
        {
            lat = lat*Deg2Rad;

            return (p1*Math.Cos(lat)) + (p2*Math.Cos(3*lat)) +
                (p3*Math.Cos(5*lat));
        }
    }

}
