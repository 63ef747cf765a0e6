/*
 * Defines four update-check outcomes: up to date, available, offline or failed.
 */
using System.Net.Http;
using System.Text.Json;

namespace BrivaTia.Direct;

public enum UpdateStatus { UpToDate, Available, Offline, Failed }
