/*
 * Holds a Start method whose empty body performs no work when called.
 */
using MqUtilsNET;
using MqRulesNET;
using MqCenCore;
using ChilkatNative = CHILKATMAILLib2;

namespace MqMailCheck
{
    class IncomingEmailIntegrityChecker
    {
        public void Start()
        {
        }
    }
}
