/*
 * Four outcomes an update check can report: current, available, offline or failed.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivaTia.Direct;

public enum UpdateStatus { UpToDate, Available, Offline, Failed }
