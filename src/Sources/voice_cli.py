"""SynoVio voice engine: designs a voice from the request that the Voice Designer writes,
and saves its sample speech as a 16-bit PCM WAV beside that request."""
import argparse
import json
import os
import sys
import threading
import wave

import numpy
import qwen_tts
import torch

TIMEOUT_SECONDS = 300


def time_out():
    print("Model loading and generation passed the five-minute timeout.", file=sys.stderr, flush=True)
    os._exit(1)


def main():
    parser = argparse.ArgumentParser(description="Generate a designed voice for a Voice Designer request.")
    parser.add_argument("--request", required=True, help="the <job>.request.json that the window writes")
    args = parser.parse_args()
    timer = threading.Timer(TIMEOUT_SECONDS, time_out)
    timer.daemon = True
    timer.start()
    request_path = os.path.abspath(args.request)
    with open(request_path, encoding="utf-8") as f:
        request = json.load(f)
    install = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
    torch.manual_seed(request["seed"])
    model = qwen_tts.Qwen3TTSModel.from_pretrained(os.path.join(install, "model"))
    wavs, rate = model.generate_voice_design(text=request["text"], instruct=request["description"])
    samples = numpy.clip(numpy.asarray(wavs[0], dtype=numpy.float32), -1.0, 1.0)
    wav_path = request_path.rsplit(".request.json", 1)[0] + ".wav"
    with wave.open(wav_path, "wb") as out:
        out.setnchannels(1)
        out.setsampwidth(2)
        out.setframerate(int(rate))
        out.writeframes((samples * 32767).astype("<i2").tobytes())
    print(json.dumps({"wav": wav_path, "design": dict(request, sample_rate=int(rate))}), flush=True)


if __name__ == "__main__":
    main()
