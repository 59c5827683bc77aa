namespace ValheimMMO.Server.Identity
{
    /// <summary>
    /// The PUBLIC trust state this build embeds: the realm identity keys clients accept,
    /// the keys server licences must be signed with, and revoked licences.
    /// An empty <see cref="Licensing"/> makes an unkeyed build that does not enforce the licence.
    /// </summary>
    public static class RealmKeys
    {
        /// <summary>
        /// Trusted realm signing keys, checked by the client through the proof.
        /// </summary>
        public static readonly TrustedKey[] Realm = new[]
        {
            // - Primary realm key.
            new TrustedKey("realm-20261026", "nfoF7cymzJ2+QZMAfkRmxMUDXKgKCyITsEsWCQP5PhtTDTbMQ5K3KIOiPO2yNh5EAmtaIxv1ry7bg11BY+bcoVrDh2r02wiADpf4MaUAVnN0+CnTaKSEW8YD3J/cHCXCBKPfcyy7dWbZjM0cbjLyzd1nzs+t2M+Gu4JUnhKDXYON6o7ZAxd42fn/U8a9iqrsbukErhhjJduakNe33nbXOqrxunXzqGOAkxmghaqeK4wBSnT2SWTkUMhVRg3HJqh3TrntkBfYBlg9Xfn5KXIVWhUEN43EX1EtnRXH9c0vD7CAgsyORwjU+BOdy03RSug712Ps3QGySyRDmWyXo2iHKDuUbLQP9NtnQ3Cyz+OiRpNBDPySdrqq/4KGJrJCBLlmZ+7B0anW1rjhbNvvJUz+BrxiVCRy0kUTtetXJNvuGH3hx/NDML9L2QEm5BgH89bmL6HaFKKcyJFugpnGCiICeaelr1uDpbW5oINZHskdY6IiNOa2JlzidDt+4JxABTRj", "AQAB", false),
            // - Developer key: only clients in developer mode accept it.
            new TrustedKey("dev-desktop-ks5tp0u", "1cnk3n2jrmQbVGw8cHiAhc4A11d230G98q6W8CMLLAInepzYagJHxbWi1n8rht+Fuqn0gK3escTmny9U1oo/AYmMUTBfLf0AYxNmZ+0RFnTTXDOeAWKdRTdsEpuyR2AQWVJzThOoLoQoLia+ICGdDfQiQQussTFv2pt4q4JqXSkFs4mEJkh46E4Q20CZujm9/6iErkIW3ounmZj8ociBWz6awtlDFh3RKXINl+KrUXceQnIP1vx+HwgPwJwGMgq4HSpfABU9UE4JVzHOlKxlqaS6Qfb3KZ4ggLyouNB77xMJZD/FpJhFJ2Hr5EH5YlJK2YP0KqORBRQBDmt15Th3YE8YBQFMyxwSCiEhmJHRGxqTFHW+gIOKnVaT479l9GCkocZkKFZ1dCcn1QtUpyV5aXeDR+3N8LFW+ZaAxyiD9nFhVh3XC0Tr10NkCHdJJSeWEbhUymhNYiinhm0QoRUjkx4qrffit2h2KhSZhy5SxZHG6tF+tvNpQ0bf13DFNEUx", "AQAB", true)
        };

        /// <summary>Keys that sign server licences.</summary>
        public static readonly TrustedKey[] Licensing = new[]
        {
            new TrustedKey("lic-20261026", "jD0okToyrU8Fa4ha4ullkPv+P1/mZrgo2zCnFD6ZprLUm9jRy9MJx68UuCVo02+3hTT39LFxNZOWstbF0Hnym47fBfNBbySwSki67aQ23XGLn8DkY/Da2KI7nVV1gSOr1jDn7udIm9KeI1xOZnPqZgfPaDCt2GfCE+TarbrAHzs3qOtu09ALzFrH4eeEmzUtdAUlISdINqtN8k9VNs9ui7oO/EfUGFAXQH510ZfvagphsvYRRFhXXpUVxM6iXPQIdMmnuGEVBBQpnXPiq6ij5FW8yy1E7hGAdPVj/i7GvDCZoqRd7uOU4hzYGH9TMrgIUYfRShK6rOKonAHWIcTmOlvPZ2y5QtBxwRwXWAe5xwtklyauPby+c5fWgDL4kalDQpcwJhUq8qfbdkgMfYTy+0OOo7ZrvjgmtUFdp/+TkuX+xy5bu0qL35L512AGhj2QHjSTCvu/XI5mJS5hIwW/cKl5rYefItaVU0H/t5y1eNGr052TVIwmNmBTMasY1fyT", "AQAB", false)
        };

        /// <summary>Ids of revoked licences.</summary>
        public static readonly string[] RevokedLicenses = new string[0];
    }
}
