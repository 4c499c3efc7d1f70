/*
 * Declares two immutable records: a release with its version, minimum version, size and SHA-256
 * text, and an update plan that carries one.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AldeNix.Loader.Services;
public sealed record LoaderRelease(string Version,string MinimumVersion,long Size,string Sha256);

public sealed record LoaderUpdatePlan(string Target,string Staged,int ParentPid,string OriginalSha256,LoaderRelease Release);
