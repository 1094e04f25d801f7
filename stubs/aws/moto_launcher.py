# Stands in for the AWS cloud (S3, EC2, IAM): starts moto's server on 127.0.0.1 and adds the EC2
# VM import calls moto lacks (ImportImage, DescribeImportImageTasks, CancelImportTask).
# Usage: python3 stubs/aws/moto_launcher.py PORT [BUCKET...]   (buckets are made empty at start;
# the program reaches it by AWS_ENDPOINT_URL=http://127.0.0.1:PORT)
import random
import sys
import types

# moto's server imports flask_cors only to allow browser calls; it is not installed here.
cors = types.ModuleType("flask_cors")
cors.CORS = lambda app, *args, **kwargs: None
sys.modules["flask_cors"] = cors

from moto.core import DEFAULT_ACCOUNT_ID
from moto.core.responses import ActionResult
from moto.ec2.exceptions import EC2ClientError
from moto.ec2.responses import EC2Response
from moto.s3.models import s3_backends
from moto.server import main


def import_tasks(ec2_backend):
    if not hasattr(ec2_backend, "import_image_tasks"):
        ec2_backend.import_image_tasks = {}
    return ec2_backend.import_image_tasks


def object_exists(account_id, partition, bucket, key):
    try:
        return s3_backends[account_id][partition].get_object(bucket, key) is not None
    except Exception:
        return False


def import_image(self):
    task_id = "import-ami-%017x" % random.getrandbits(68)
    task = {"ImportTaskId": task_id, "Status": "active", "StatusMessage": "pending", "Progress": "2"}
    task["DiskContainers"] = self._get_param("DiskContainers", [])
    import_tasks(self.ec2_backend)[task_id] = task
    return ActionResult({k: v for k, v in task.items() if k != "DiskContainers"})


def run_import(self, task):
    # An active task is imported when it is first described: every disk's S3 object must exist,
    # then the image is registered; a missing object ends the task as AWS does, "deleted".
    containers = task.pop("DiskContainers")
    buckets = [c.get("UserBucket", {}) for c in containers]
    missing = [b for b in buckets if not object_exists(self.current_account, self.partition,
                                                       b.get("S3Bucket"), b.get("S3Key"))]
    del task["Progress"]
    if not buckets or missing:
        task.update(Status="deleted", StatusMessage="ClientError: Disk validation failed [%s]" % (
            "S3 object s3://%s/%s does not exist" % (missing[0].get("S3Bucket"), missing[0].get("S3Key"))
            if missing else "no disk given"))
    else:
        image = self.ec2_backend.register_image(task["ImportTaskId"], "Imported from " + ", ".join(
            "s3://%s/%s" % (b["S3Bucket"], b["S3Key"]) for b in buckets))
        task.update(Status="completed", StatusMessage="", ImageId=image.id)


def describe_import_image_tasks(self):
    tasks = import_tasks(self.ec2_backend)
    ids = self._get_param("ImportTaskIds", []) or list(tasks)
    found = [tasks[i] for i in ids if i in tasks]
    for task in found:
        if "DiskContainers" in task:
            run_import(self, task)
    return ActionResult({"ImportImageTasks": found})


def cancel_import_task(self):
    task = import_tasks(self.ec2_backend).get(self._get_param("ImportTaskId"))
    if task is None:
        raise EC2ClientError("InvalidConversionTaskId", "The task ID does not exist")
    previous = task["Status"]
    if previous == "active":
        task.pop("DiskContainers", None)
        task.pop("Progress", None)
        task.update(Status="deleted", StatusMessage="User initiated task cancelation")
    return ActionResult({"ImportTaskId": task["ImportTaskId"], "PreviousState": previous, "State": task["Status"]})


EC2Response.import_image = import_image
EC2Response.describe_import_image_tasks = describe_import_image_tasks
EC2Response.cancel_import_task = cancel_import_task

if __name__ == "__main__":
    for bucket in sys.argv[2:]:
        s3_backends[DEFAULT_ACCOUNT_ID]["aws"].create_bucket(bucket, "us-east-1")
    main(["-H", "127.0.0.1", "-p", sys.argv[1] if len(sys.argv) > 1 else "5000"])
