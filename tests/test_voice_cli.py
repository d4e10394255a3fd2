import json
import os
import shutil
import subprocess
import sys
import wave

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
REQUEST = {"name": "My original voice",
           "description": "An original adult woman with a warm, clear middle register, relaxed conversational pacing.",
           "text": "Hello! This is my new original voice.", "seed": 1161003}


def run_engine(install, job, request, model=True):
    """Lays out an install folder and runs the engine as the window's Generate does."""
    app, logs = os.path.join(install, "app"), os.path.join(install, "data", "logs")
    os.makedirs(logs, exist_ok=True)
    os.makedirs(app, exist_ok=True)
    shutil.copy(os.path.join(ROOT, "src", "Sources", "voice_cli.py"), app)
    if model:
        os.makedirs(os.path.join(install, "model"), exist_ok=True)
    request_path = os.path.join(logs, job + ".request.json")
    with open(request_path, "w", encoding="utf-8") as f:
        json.dump(request, f, separators=(",", ":"))
    env = dict(os.environ, PYTHONPATH=os.path.join(ROOT, "stubs"))
    return subprocess.run([sys.executable, "-B", os.path.join(app, "voice_cli.py"), "--request", request_path],
                          cwd=app, env=env, capture_output=True, text=True)


def result(run):
    assert run.returncode == 0, run.stderr
    return json.loads([line for line in run.stdout.splitlines() if line.strip()][-1])


def frames(path):
    with wave.open(path) as audio:
        return audio.readframes(audio.getnframes())


def test_design_gives_pcm_wav_and_design(tmp_path):
    answer = result(run_engine(str(tmp_path), "job", REQUEST))
    assert answer["wav"] == os.path.join(str(tmp_path), "data", "logs", "job.wav")
    with wave.open(answer["wav"]) as audio:
        assert (audio.getnchannels(), audio.getsampwidth(), audio.getcomptype()) == (1, 2, "NONE")
        assert audio.getframerate() == answer["design"]["sample_rate"]
        assert audio.getnframes() > audio.getframerate() // 2
    assert any(frames(answer["wav"]))
    assert answer["design"] == dict(REQUEST, sample_rate=answer["design"]["sample_rate"])


def test_seed_repeats_the_voice_and_another_seed_changes_it(tmp_path):
    first = result(run_engine(str(tmp_path), "first", REQUEST))["wav"]
    again = result(run_engine(str(tmp_path), "again", REQUEST))["wav"]
    other = result(run_engine(str(tmp_path), "other", dict(REQUEST, seed=7)))["wav"]
    assert frames(first) == frames(again)
    assert frames(first) != frames(other)


def test_missing_model_fails_without_a_result(tmp_path):
    run = run_engine(str(tmp_path), "job", REQUEST, model=False)
    assert run.returncode != 0
    assert "model" in run.stderr
    assert run.stdout.strip() == ""
    assert not os.path.exists(os.path.join(str(tmp_path), "data", "logs", "job.wav"))
