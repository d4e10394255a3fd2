"""Stand-in for the Qwen3-TTS package (qwen_tts) and its VoiceDesign model, which can't be had here.
It holds only the two members that voice_cli.py calls, and speaks through espeak-ng:
the description's words choose the voice, and torch's seeded generator moves its pitch."""
import os
import re
import subprocess
import tempfile
import wave

import numpy
import torch


class Qwen3TTSModel:
    @classmethod
    def from_pretrained(cls, path):
        if not os.path.isdir(path):
            raise OSError("No model found at %s" % path)
        return cls()

    def generate_voice_design(self, text, instruct):
        words = set(re.findall(r"[a-z]+", instruct.lower()))
        variant = "+f3" if words & {"woman", "female"} else "+m3" if words & {"man", "male"} else ""
        pitch = 30 if words & {"deep", "low"} else 70 if "high" in words else 50
        pitch += int(torch.randint(-10, 11, (1,)))
        speed = 140 if words & {"slow", "relaxed"} else 210 if "fast" in words else 175
        with tempfile.TemporaryDirectory() as folder:
            path = os.path.join(folder, "speech.wav")
            subprocess.run(["espeak-ng", "-v", "en" + variant, "-p", str(pitch), "-s", str(speed), "-w", path, text],
                           check=True)
            with wave.open(path) as speech:
                rate = speech.getframerate()
                frames = speech.readframes(speech.getnframes())
        return [numpy.frombuffer(frames, dtype="<i2").astype(numpy.float32) / 32768], rate
