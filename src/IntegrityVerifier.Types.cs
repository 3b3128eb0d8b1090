using System;

internal partial class IntegrityVerifier
{
    // The types of IntegrityVerifier's own fields. No member of them is called, so they stay empty.
    private class StateCache { }
    internal class SettingsBlock { }
    private class ResultHolder { }
    private class KeyMaterial { }
    private class ModuleInfo { }
    private class FipsInfo { }
    private class HandleCache { }

    private class DecodeMethodAttribute : Attribute
    {
        public DecodeMethodAttribute(Type type) { }

        public class DecodeProvider<T> { }
    }
}
