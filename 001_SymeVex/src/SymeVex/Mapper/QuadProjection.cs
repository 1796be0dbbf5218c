/*
 * Maps normalized (u,v) in the unit square onto four output corners, with p0 at (0,0), p1 at
 * (1,0), p2 at (0,1) and p3 at (1,1). FromCorners fits a projective map, or an affine one when the
 * corners form a parallelogram. It falls back to bilinear interpolation when the outline is
 * crossed, a corner is near-straight or the fit is singular. The mesh builder uses DenominatorAt
 * to find points beyond the horizon and Project to place vertices; TryInverse maps an output
 * position back to (u,v).
 */
using System.Collections.Generic;
using UnityEngine;

namespace SymeVex.Mapper
{
    public struct QuadProjection
    {
        // 射影のとき: x' = (a·u + b·v + c) / (g·u + h·v + 1)。バイリニアのとき未参照。
        private float a, b, c;
        private float d, e, f;
        private float g, h;
        private bool bilinear;
        private Vector2 p0, p1, p2, p3;

        // 射影の c/f は (u,v)=(0,0) の角を表す。
        public static QuadProjection FromCorners(List<Vector2> corners, bool perspective)
        {
            QuadProjection result = default;
            result.p0 = corners[0];
            result.p1 = corners[1];
            result.p2 = corners[2];
            result.p3 = corners[3];

            if (!perspective)
            {
                result.bilinear = true;
                return result;
            }

            CrossSignsOfCorners(result.p0, result.p1, result.p2, result.p3,
                out bool strictA, out bool strictB, out bool awkwardA);
            // Both flags set means a crossed outline, and neither set means every corner was
            // near-straight; these cases, and any near-straight corner, use bilinear.
            if (awkwardA || strictA == strictB)
            {
                result.bilinear = true;
                return result;
            }

            const float minSideCross = 0.0001f;

            // Zero when p3 - p2 equals p1 - p0, a parallelogram; e.g. corners (0,0), (100,0),
            // (0,50), (100,50) give a = 100, e = 50 and the rest zero, so Project(0.5, 0.5) is
            // (50, 25).
            Vector2 sum = result.p0 - result.p1 + result.p3 - result.p2;
            if (sum.sqrMagnitude < minSideCross)
            {
                result.g = 0f;
                result.h = 0f;
                result.a = result.p1.x - result.p0.x;
                result.b = result.p2.x - result.p0.x;
                result.c = result.p0.x;
                result.d = result.p1.y - result.p0.y;
                result.e = result.p2.y - result.p0.y;
                result.f = result.p0.y;
                return result;
            }

            Vector2 m13 = result.p1 - result.p3;
            Vector2 m23 = result.p2 - result.p3;
            float denom = m13.x * m23.y - m23.x * m13.y;
            // Nearly parallel sides meeting at p3 leave g and h unsolvable.
            if (Mathf.Abs(denom) < minSideCross)
            {
                result.bilinear = true;
                return result;
            }

            // g and h are solved so that, after dividing by g·u + h·v + 1, the four unit-square
            // corners land exactly on p0..p3.
            result.g = (sum.x * m23.y - m23.x * sum.y) / denom;
            result.h = (m13.x * sum.y - sum.x * m13.y) / denom;
            result.a = result.p1.x - result.p0.x + result.g * result.p1.x;
            result.b = result.p2.x - result.p0.x + result.h * result.p2.x;
            result.c = result.p0.x;
            result.d = result.p1.y - result.p0.y + result.g * result.p1.y;
            result.e = result.p2.y - result.p0.y + result.h * result.p2.y;
            result.f = result.p0.y;
            return result;
        }

        public static bool IsCrossedOutline(List<Vector2> corners)
        {
            if (corners == null || corners.Count < 4)
                return false;
            CrossSignsOfCorners(corners[0], corners[1], corners[2], corners[3],
                out bool pos, out bool neg, out _);
            return pos && neg;
        }

        // 外周の各頂点での角度が同じ向きに巡っていれば単純、向きが混ざれば交差。
        private static void CrossSignsOfCorners(Vector2 bl, Vector2 br, Vector2 tl, Vector2 tr,
            out bool hasPositive, out bool hasNegative, out bool hasDegenerate)
        {
            hasPositive = false;
            hasNegative = false;
            hasDegenerate = false;
            // Corners are visited in outline order bl, br, tr, tl, which is list order 0, 1, 3, 2.
            AccumulateCrossSign(bl, br, tr, ref hasPositive, ref hasNegative, ref hasDegenerate);
            AccumulateCrossSign(br, tr, tl, ref hasPositive, ref hasNegative, ref hasDegenerate);
            AccumulateCrossSign(tr, tl, bl, ref hasPositive, ref hasNegative, ref hasDegenerate);
            AccumulateCrossSign(tl, bl, br, ref hasPositive, ref hasNegative, ref hasDegenerate);
        }

        private static void AccumulateCrossSign(Vector2 a, Vector2 b, Vector2 c,
            ref bool hasPositive, ref bool hasNegative, ref bool hasDegenerate)
        {
            // Turn direction at b, with magnitudes under 1 in corner coordinates counted as
            // straight; for the square (0,0), (100,0), (0,100), (100,100) every turn is +10000.
            float cross = (b.x - a.x) * (c.y - b.y) - (b.y - a.y) * (c.x - b.x);
            if (Mathf.Abs(cross) < 1f)
            {
                hasDegenerate = true;
            }
            else if (cross > 0f)
            {
                hasPositive = true;
            }
            else
            {
                hasNegative = true;
            }
        }

        public float DenominatorAt(float u, float v)
        {
            // A value near or below zero means (u,v) maps beyond the horizon of the projective
            // map.
            return bilinear ? 1f : g * u + h * v + 1f;
        }

        public Vector3 Project(float u, float v)
        {
            if (bilinear)
            {
                Vector2 top = Vector2.LerpUnclamped(p0, p1, u);
                Vector2 bottom = Vector2.LerpUnclamped(p2, p3, u);
                Vector2 pos = Vector2.LerpUnclamped(top, bottom, v);
                return new Vector3(pos.x, pos.y, 0f);
            }

            float den = g * u + h * v + 1f;
            // Near-zero denominators are clamped to ±0.0001, keeping their sign, so the division
            // below stays finite.
            if (Mathf.Abs(den) < 0.0001f)
                den = den >= 0f ? 0.0001f : -0.0001f;
            return new Vector3((a * u + b * v + c) / den,
                               (d * u + e * v + f) / den, 0f);
        }

        // 射影は 4 点逆行列の閉形式で解く（反復を使わず、決められた数の演算だけで終わる）。
        // バイリニアは 2 辺を基底にした初期値からニュートン法で最大 4 回反復して解く。
        public bool TryInverse(Vector2 pos, out Vector2 uv)
        {
            if (!bilinear)
            {
                // Determinant of the matrix [a b c; d e f; g h 1]; the inverse comes from its
                // adjugate, with den as the homogeneous term.
                float det = a * (e - f * h) - b * (d - f * g) + c * (d * h - e * g);
                if (Mathf.Abs(det) < 0.000001f)
                {
                    uv = Vector2.zero;
                    return false;
                }
                float numU = (e - f * h) * pos.x + (c * h - b) * pos.y + (b * f - c * e);
                float numV = (f * g - d) * pos.x + (a - c * g) * pos.y + (c * d - a * f);
                float den = (d * h - e * g) * pos.x + (b * g - a * h) * pos.y + (a * e - b * d);
                if (Mathf.Abs(den) < 0.000001f)
                {
                    uv = Vector2.zero;
                    return false;
                }
                uv = new Vector2(numU / den, numV / den);
                return true;
            }

            Vector2 ex = p1 - p0;
            Vector2 ey = p2 - p0;
            Vector2 bilin = p0 - p1 - p2 + p3;
            Vector2 delta = pos - p0;

            float denAtOrigin = ex.x * ey.y - ey.x * ex.y;
            if (Mathf.Abs(denAtOrigin) < 0.000001f)
            {
                uv = Vector2.zero;
                return false;
            }

            // The starting guess uses the affine part only, solving delta = u·ex + v·ey by
            // Cramer's rule.
            float u = (delta.x * ey.y - ey.x * delta.y) / denAtOrigin;
            float v = (ex.x * delta.y - delta.x * ex.y) / denAtOrigin;

            // Newton steps on p0 + u·ex + v·ey + u·v·bilin = pos with the 2x2 Jacobian; the loop
            // stops early on a singular Jacobian, and true is returned without checking the
            // residual.
            for (int iteration = 0; iteration < 4; iteration++)
            {
                Vector2 residual = p0 + u * ex + v * ey + u * v * bilin - pos;
                Vector2 jU = ex + v * bilin;
                Vector2 jV = ey + u * bilin;
                float j = jU.x * jV.y - jV.x * jU.y;
                if (Mathf.Abs(j) < 0.000001f)
                    break;
                u -= (residual.x * jV.y - jV.x * residual.y) / j;
                v -= (jU.x * residual.y - residual.x * jU.y) / j;
            }

            uv = new Vector2(u, v);
            return true;
        }
    }
}
