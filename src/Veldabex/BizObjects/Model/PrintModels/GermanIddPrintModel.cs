using System;
using System.Collections.Generic;

namespace Veldabex.BizObjects.Model.PrintModels
{
    /// <summary>What an IDD further-training record shows.</summary>
    public class GermanIddPrintModel
    {
    }
}
