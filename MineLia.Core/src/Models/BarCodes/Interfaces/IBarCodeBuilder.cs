/*
 * Fluent builder for a BarCode: each setter returns the builder for chaining, FromDTO fills values
 * from a BarCodeRequest, and Build produces the result.
 */
using MineLia.DTOs.App.Requests;
using MineLia.Models.BarCodes;
using System;

namespace MineLia.Models.BarCodes.Interfaces;

public interface IBarCodeBuilder
{
    BarCode Build();


    IBarCodeBuilder Type(BarCodeType type);

    IBarCodeBuilder Data(string data);

    IBarCodeBuilder QrSize(int? qrSize);

    IBarCodeBuilder Position(BarCodePosition? position);

    IBarCodeBuilder Scale(int? scale);

    IBarCodeBuilder Height(int? height);

    IBarCodeBuilder PrintText(bool? printText);

    IBarCodeBuilder FromDTO(BarCodeRequest request);
}
