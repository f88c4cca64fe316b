/*
 * Declares three enrollment stages, Code, Pin and Protect, with values 0 to 2.
 */
using ZalvaRa.Packaging.Api;

namespace ZalvaRa.Packaging.ViewModels;

public enum EnrollmentStep { Code, Pin, Protect }
