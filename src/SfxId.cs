namespace SukunaMod;

/// <summary>The sounds Sfx.Init makes, in its order.</summary>
internal enum SfxId { Slash, HeavySlash, Web, FireCharge, FireLaunch, Boom, Domain, BlackFlash, Heal, Tear, Chant, Eat }
